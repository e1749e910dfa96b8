/*
 * Serializes the settings of a skeletal live input device and builds the live action that drives
 * the entity's animatable component. Frame references, the humanoid reference, the bone map and
 * ground and world scale survive MessagePack serialization; foot-contact flags, debug drawing and
 * footlock generators are runtime-only and start fresh after loading. OnDeserialize must run once
 * the entity belongs to a world, because that is where the component references are resolved.
 */
using Entities.Animation.Actions.LiveActions;
using Entities.Character;
using Entities.Helper;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.Components.Reference;
using Entities.Components.Animation;
using MessagePack;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components.LiveInput
{
    [MessagePackObject]
    public class SkeletalLiveInputComponent : BaseLiveInputComponent
    {
        /// <summary>
        /// These two names are constants only; the serialized keys for the frame references are set
        /// separately on the properties below.
        /// </summary>
        public const string DEFINITION_FRAME_ENTITY_NAME = "definitionFrame";
        public const string DYNAMIC_FRAME_ENTITY_NAME = "dynamicFrame";
        public const string ANIMATABLE_KEY = "Skeletal";

        [IgnoreMember] public override string animatableKey => ANIMATABLE_KEY;

        [IgnoreMember] public override string FriendlyName => "Skeletal Live Input";
        /// <summary>
        /// Serialized under a string key, so renaming the key would stop existing data from loading
        /// into this property.
        /// </summary>
        [Key("definitionFrameHash")] internal LiveHierarchyHash definitionFrameHash { get; set; }

        /// <summary>
        /// Marked IgnoreMember, so it is exposed for editing but always resets to false after
        /// loading.
        /// </summary>
        [IgnoreMember][ExposedProperty(name: "Debug Draw", isDynamic: false, isReadOnly: false)] public bool debugDraw=false;
        
        /// <summary>
        /// Runtime animation targets; IgnoreMember keeps them out of saved data, so contact state
        /// never persists between sessions.
        /// </summary>
        [IgnoreMember][AnimationTarget("left_foot_contact", true, false, true)][ExposedProperty(name:"Left Foot Contact", isDynamic: false, isReadOnly: false)] public bool left_foot_contact { get; internal set; }
        [IgnoreMember][AnimationTarget("right_foot_contact", true, false, true)][ExposedProperty(name:"Right Foot Contact", isDynamic: false, isReadOnly: false)] public bool right_foot_contact { get; internal set; }

        [Key("humanoid")]  internal ComponentReference<HumanoidComponent> humanoid { get; set; }=new();
        /// <summary>
        /// Starts null until SetBoneMap assigns a copy.
        /// </summary>
        [Key("skeletalBoneMap")] internal SkeletalBoneMap boneMap { get; set; } = null;
        
        /// <summary>
        /// Starts at -1 and is not serialized, so it returns to -1 on every load.
        /// </summary>
        [IgnoreMember] internal int latestDefinitionIndex { get; set; } = -1;
        [IgnoreMember][ExposedProperty(name: "Calculate Footlocks", isDynamic: false, isReadOnly: false)] public bool doCalculateFootlocks { get; set; } = true;
        
        /// <summary>
        /// The property is called definitionFrame but is stored under the key "staticFrame"; the
        /// key, not the property name, is what existing data is matched against.
        /// </summary>
        [Key("staticFrame")] internal ComponentReference<SkeletalFrameComponent> definitionFrame { get; set; } = new();
        [Key("dynamicFrame")] internal ComponentReference<SkeletalFrameComponent> dynamicFrame { get; set; } = new();
        
        [IgnoreMember] internal System.Numerics.Vector3 _prevHipsPos;
        
        /// <summary>
        /// Created lazily by GetFootlocksGenerators and never serialized, so they are rebuilt on
        /// first request after loading.
        /// </summary>
        [IgnoreMember] private FootlocksGenerator _leftFootlocks = null, _rightFootlocks = null;
        [Key("groundLevel")][ExposedProperty(name: "Ground Level", isDynamic: false, isReadOnly: false)] public float groundLevel { get; internal set; } = 0.0f;

        [Key("WorldScale")]
        [ExposedProperty(name: "World Scale", isDynamic: false, isReadOnly: false)]
        public float worldScale { get; internal set; } = 1f;
        
        public void SetWorldScale(float value) => this.worldScale=value;
        /// <summary>
        /// Stores the result of Clone rather than the caller's instance.
        /// </summary>
        public void SetBoneMap(SkeletalBoneMap boneMap) => this.boneMap = boneMap.Clone() as SkeletalBoneMap;
        
        [SerializationConstructor]
        public SkeletalLiveInputComponent() { }
        public SkeletalLiveInputComponent(int pluginID, string deviceID) : base(pluginID, deviceID) { }

        /// <summary>
        /// Both generators use the same -0.1 toe height offset and differ only in the side flag,
        /// so a change to one side's offset should usually be made to both.
        /// </summary>
        public void GetFootlocksGenerators(out FootlocksGenerator leftFoot, out FootlocksGenerator rightFoot)
        {
            // Each generator is created once and then reused, so any state it keeps carries across
            // calls until the component is recreated.
            if (_leftFootlocks == null)
                _leftFootlocks = new FootlocksGenerator(customBoneOffset: -0.1f, isLeft: true);
            if (_rightFootlocks == null)
                _rightFootlocks = new FootlocksGenerator(customBoneOffset: -0.1f, isLeft: false);

            leftFoot = _leftFootlocks;
            rightFoot = _rightFootlocks;
        }

        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer sensorHubFrameBuffer)
        {
            Entity baseEntity = entity;
            AnimatableComponent animatable = baseEntity.GetComponent<AnimatableComponent>();
            
            // The device ID comes from this component, but the plugin ID comes from the frame
            // buffer passed in.
            SkeletalLiveAction sla = new SkeletalLiveAction(baseEntity.name, deviceID: this.DeviceID, pluginID: sensorHubFrameBuffer.pluginID);
            sla.liveTargetReference.component = animatable;
            // The animatable is both set as the live target and registered under animatableKey;
            // liveTargetReferenceKey must name that same key.
            sla.AddReference(animatableKey, animatable);
            sla.liveTargetReferenceKey = animatableKey;
            sla.InitializeConstraints(animatableKey, this, null);
            
            return sla;
        }

        public override void OnDeserialize()
        {
            // References are resolved against the owning entity's world, so entity must already be
            // attached when this runs.
            this.humanoid.Deserialize(entity.world);
            this.definitionFrame.Deserialize(entity.world);
            this.dynamicFrame.Deserialize(entity.world);
        }
        
    }
}
