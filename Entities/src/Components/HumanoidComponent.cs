/*
 * Maps the bones of a humanoid skeleton to entities in the hierarchy under the owning entity,
 * tracks whether that mapping is complete, and poses the mapped bones. Bone assignments live in
 * the serialized entitybones dictionary. The per-bone exposed properties, the name-based auto-map
 * methods and SynchronizeMapping all write into it, and reading a bone creates its entry on first
 * access. After assignments change, CheckBoneMappingStatus recomputes per-bone and overall status
 * through ChangeStatus, which raises onStatusChanged; CheckReferencePoseStatus reads that status,
 * so it must run afterwards. Most pose helpers first restore the stored reference pose, then
 * compose preset rotations with it for each mapped bone.
 */
using System.Collections.Generic;
using System;
using System.Numerics;
using Vector3 = System.Numerics.Vector3;
using Serilog;
using Entities.Pipeline;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Connection;
using Entities.Enumerators;
using System.Linq;
using Entities.Character.Humanoid;
using Entities.Synchronization;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using System.Runtime.CompilerServices;
using Entities.Components.Reference;
using MessagePack;
using MessagePack.Resolvers;

using Entities.Components;
namespace Entities.Components
{
    [MessagePackObject]
    public class HumanoidComponent : EntityComponent, IDeserializerHandler, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// Initial statusText; nothing in this class writes it back on its own, since
        /// CheckBoneMappingStatus only replaces the text through ChangeStatus.
        /// </summary>
        private const string STATUS_BONES_NOT_ASSIGNED = "Required Bones Are Not Assigned";
        private const string STATUS_REF_POSE_NOT_SET = "Please Update The Reference Pose";
        /// <summary>
        /// Text set together with Status.READY when every required body part has at least one valid
        /// bone and no warning or error was raised.
        /// </summary>
        private const string STATUS_READY = "Ready";

        /// <summary>
        /// Raised by ChangeStatus each time it accepts a new status, after status and statusText
        /// are already updated, with EventArgs.Empty.
        /// </summary>
        public event EventHandler onStatusChanged;
        [IgnoreMember] private readonly ILogger _logger;

        /// <summary>
        /// Severity levels: ChangeStatus lets ERROR override WARNING or READY, but never lets
        /// WARNING or READY override WARNING or ERROR until CheckBoneMappingStatus resets to NONE.
        /// </summary>
        public enum Status
        {
            NONE,
            READY,
            WARNING,
            ERROR
        }

        /// <summary>
        /// The only serialized record of the bone mapping, stored under the MessagePack key
        /// "bones"; every per-bone property below is marked IgnoreMember and reads and writes
        /// through this dictionary instead.
        /// </summary>
        [Key("bones")]
        public Dictionary<HumanBodyBone, EntityReference> entitybones {get;set;} = new ();
        
        /// <summary>
        /// Per-bone result of the last CheckBoneMappingStatus, rebuilt from scratch on every call
        /// and never serialized.
        /// </summary>
        [IgnoreMember] private Dictionary<HumanBodyBone, Status> bonesStatus = new ();

        /// <summary>
        /// Throws KeyNotFoundException for a bone that the last CheckBoneMappingStatus did not
        /// record; the base enumerator bones are always recorded, because the constructor runs that
        /// check once.
        /// </summary>
        public Status GetBoneStatus(HumanBodyBone bone)
        {
            return bonesStatus[bone];
        }

        [IgnoreMember]
        public bool IsBodyLayerActive = false;

        public const string REFERENCE_POSE = "ReferencePose";
        /// <summary>
        /// Serialized under "referencePose" and registered for synchronization under
        /// REFERENCE_POSE; the pose helpers compose preset rotations with this pose, and
        /// RestoreToReferencePose applies it unchanged.
        /// </summary>
        [Key("referencePose")]
        [Syncable(HumanoidComponent.REFERENCE_POSE)]
        public HumanBodyPose referencePose { get; set; } = new();
        /// <summary>
        /// Method names used as synchronization keys, so renaming a method changes the key its
        /// Syncable attribute registers.
        /// </summary>
        public const string APPLY_POSE = nameof(ApplyPose);
        public const string SET_AS_REFERENCE_POSE = nameof(SetAsReferencePose);
        public const string SYNCHRONIZE_MAPPING = nameof(SynchronizeMapping);
        public const string AUTO_MAP_FROM_ROKOKO_CONVENTION = nameof(AutoMapFromJalvorixConvention);
        public const string AUTO_MAP_FROM_MOTION_LIBRARY_CONVENTION = nameof(AutoMapFromMotionLibraryConvention);
        public const string AUTO_MAP_FROM_HUMAN_IK_CONVENTION = nameof(AutoMapFromHumanIKConvention);

        /// <summary>
        /// Shown read-only in the editor; only ChangeStatus changes it.
        /// </summary>
        [ExposedProperty("Status", editable: false)]
        [IgnoreMember]
        public string statusText { get; private set; } = STATUS_BONES_NOT_ASSIGNED;

        [IgnoreMember]
        public Status status { get; private set; } = Status.NONE;

        /// <summary>
        /// True only when the bone mapping has no warning or error and the reference pose is
        /// non-null and not identity, as computed by CheckReferencePoseStatus.
        /// </summary>
        [IgnoreMember]
        public bool referencePoseStatus { get; private set; } = false;
        [IgnoreMember]
        public bool referencePoseStatus2 { get; private set; } = false;

        /// <summary>
        /// Order matters: the logger is created first, the dictionary is ensured non-null, and then
        /// the status check runs. With an empty dictionary the check returns early, leaving status
        /// NONE and every base bone NONE in bonesStatus.
        /// </summary>
        public HumanoidComponent() : base()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<HumanoidComponent>();
            InitializeEntityReferences();
            CheckBoneMappingStatus();
        }

        /// <summary>
        /// Guards against a deserializer or caller leaving the dictionary null, since every bone
        /// accessor indexes it directly.
        /// </summary>
        private void InitializeEntityReferences()
        {
            if(this.entitybones == null) {
                this.entitybones = new Dictionary<HumanBodyBone, EntityReference>();
            }
        }

        /// <summary>
        /// Each exposed bone property below follows one pattern: the getter returns the shared
        /// EntityReference from entitybones, adding an empty one if absent, so merely reading a
        /// property grows the dictionary. The setter copies only the entity out of the given
        /// reference (null clears the bone) and does not recheck mapping status.
        /// </summary>
        [IgnoreMember][ExposedProperty("HIPS", isTitled: true)]
        public EntityReference hip { get { return GetEntityReference(HumanBodyBone.Hips); } set { SetBoneEntityReference(HumanBodyBone.Hips, value?.entity); } }

        [IgnoreMember][ExposedProperty("SPINE", isTitled: true)]
        public EntityReference spine { get { return GetEntityReference(HumanBodyBone.Spine); } set { SetBoneEntityReference(HumanBodyBone.Spine, value?.entity); } }

        [IgnoreMember][ExposedProperty("SPINE2", isTitled: true)]
        public EntityReference spine2 { get { return GetEntityReference(HumanBodyBone.Spine2); } set { SetBoneEntityReference(HumanBodyBone.Spine2, value?.entity); } }

        [IgnoreMember][ExposedProperty("SPINE3", isTitled: true)]
        public EntityReference spine3 { get { return GetEntityReference(HumanBodyBone.Spine3); } set { SetBoneEntityReference(HumanBodyBone.Spine3, value?.entity); } }

        [IgnoreMember][ExposedProperty("CHEST", isTitled: true)]
        public EntityReference chest { get { return GetEntityReference(HumanBodyBone.Chest); } set { SetBoneEntityReference(HumanBodyBone.Chest, value?.entity); } }

        [IgnoreMember][ExposedProperty("NECK", isTitled: true)]
        public EntityReference neck { get { return GetEntityReference(HumanBodyBone.Neck); } set { SetBoneEntityReference(HumanBodyBone.Neck, value?.entity); } }

        [IgnoreMember][ExposedProperty("HEAD", isTitled: true)]
        public EntityReference head { get { return GetEntityReference(HumanBodyBone.Head); } set { SetBoneEntityReference(HumanBodyBone.Head, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_UPPER_LEG", isTitled: true)]
        public EntityReference leftupperleg { get { return GetEntityReference(HumanBodyBone.LeftUpperLeg); } set { SetBoneEntityReference(HumanBodyBone.LeftUpperLeg, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_LOWER_LEG", isTitled: true)]
        public EntityReference leftlowerleg { get { return GetEntityReference(HumanBodyBone.LeftLowerLeg); } set { SetBoneEntityReference(HumanBodyBone.LeftLowerLeg, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_FOOT", isTitled: true)]
        public EntityReference leftfoot { get { return GetEntityReference(HumanBodyBone.LeftFoot); } set { SetBoneEntityReference(HumanBodyBone.LeftFoot, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_TOE", isTitled: true)]
        public EntityReference lefttoe { get { return GetEntityReference(HumanBodyBone.LeftToes); } set { SetBoneEntityReference(HumanBodyBone.LeftToes, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_UPPER_LEG", isTitled: true)]
        public EntityReference rightupperleg { get { return GetEntityReference(HumanBodyBone.RightUpperLeg); } set { SetBoneEntityReference(HumanBodyBone.RightUpperLeg, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_LOWER_LEG", isTitled: true)]
        public EntityReference rightlowerleg { get { return GetEntityReference(HumanBodyBone.RightLowerLeg); } set { SetBoneEntityReference(HumanBodyBone.RightLowerLeg, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_FOOT", isTitled: true)]
        public EntityReference rightfoot { get { return GetEntityReference(HumanBodyBone.RightFoot); } set { SetBoneEntityReference(HumanBodyBone.RightFoot, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_TOE", isTitled: true)]
        public EntityReference righttoe { get { return GetEntityReference(HumanBodyBone.RightToes); } set { SetBoneEntityReference(HumanBodyBone.RightToes, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_SHOULDER", isTitled: true)]
        public EntityReference leftshoulder { get { return GetEntityReference(HumanBodyBone.LeftShoulder); } set { SetBoneEntityReference(HumanBodyBone.LeftShoulder, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_UPPER_ARM", isTitled: true)]
        public EntityReference leftupperarm { get { return GetEntityReference(HumanBodyBone.LeftUpperArm); } set { SetBoneEntityReference(HumanBodyBone.LeftUpperArm, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_LOWER_ARM", isTitled: true)]
        public EntityReference leftlowerarm { get { return GetEntityReference(HumanBodyBone.LeftLowerArm); } set { SetBoneEntityReference(HumanBodyBone.LeftLowerArm, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_HAND", isTitled: true)]
        public EntityReference lefthand { get { return GetEntityReference(HumanBodyBone.LeftHand); } set { SetBoneEntityReference(HumanBodyBone.LeftHand, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_THUMB_METACARPAL", isTitled: true)]
        public EntityReference leftThumbMetacarpal { get { return GetEntityReference(HumanBodyBone.LeftThumbMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.LeftThumbMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_THUMB_PROXIMAL", isTitled: true)]
        public EntityReference leftThumbProximal { get { return GetEntityReference(HumanBodyBone.LeftThumbProximal); } set { SetBoneEntityReference(HumanBodyBone.LeftThumbProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_THUMB_DISTAL", isTitled: true)]
        public EntityReference leftThumbDistal { get { return GetEntityReference(HumanBodyBone.LeftThumbDistal); } set { SetBoneEntityReference(HumanBodyBone.LeftThumbDistal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_INDEX_METACARPAL", isTitled: true)]
        public EntityReference leftIndexMetacarpal { get { return GetEntityReference(HumanBodyBone.LeftIndexMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.LeftIndexMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_INDEX_PROXIMAL", isTitled: true)]
        public EntityReference leftIndexProximal { get { return GetEntityReference(HumanBodyBone.LeftIndexProximal); } set { SetBoneEntityReference(HumanBodyBone.LeftIndexProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_INDEX_MEDIAL", isTitled: true)]
        public EntityReference leftIndexMedial { get { return GetEntityReference(HumanBodyBone.LeftIndexMedial); } set { SetBoneEntityReference(HumanBodyBone.LeftIndexMedial, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_INDEX_DISTAL", isTitled: true)]
        public EntityReference leftIndexDistal { get { return GetEntityReference(HumanBodyBone.LeftIndexDistal); } set { SetBoneEntityReference(HumanBodyBone.LeftIndexDistal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_MIDDLE_METACARPAL", isTitled: true)]
        public EntityReference leftMiddleMetacarpal { get { return GetEntityReference(HumanBodyBone.LeftMiddleMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.LeftMiddleMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_MIDDLE_PROXIMAL", isTitled: true)]
        public EntityReference leftMiddleProximal { get { return GetEntityReference(HumanBodyBone.LeftMiddleProximal); } set { SetBoneEntityReference(HumanBodyBone.LeftMiddleProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_MIDDLE_MEDIAL", isTitled: true)]
        public EntityReference leftMiddleMedial { get { return GetEntityReference(HumanBodyBone.LeftMiddleMedial); } set { SetBoneEntityReference(HumanBodyBone.LeftMiddleMedial, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_MIDDLE_DISTAL", isTitled: true)]
        public EntityReference leftMiddleDistal { get { return GetEntityReference(HumanBodyBone.LeftMiddleDistal); } set { SetBoneEntityReference(HumanBodyBone.LeftMiddleDistal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_RING_METACARPAL", isTitled: true)]
        public EntityReference leftRingMetacarpal { get { return GetEntityReference(HumanBodyBone.LeftRingMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.LeftRingMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_RING_PROXIMAL", isTitled: true)]
        public EntityReference leftRingProximal { get { return GetEntityReference(HumanBodyBone.LeftRingProximal); } set { SetBoneEntityReference(HumanBodyBone.LeftRingProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_RING_MEDIAL", isTitled: true)]
        public EntityReference leftRingMedial { get { return GetEntityReference(HumanBodyBone.LeftRingMedial); } set { SetBoneEntityReference(HumanBodyBone.LeftRingMedial, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_RING_DISTAL", isTitled: true)]
        public EntityReference leftRingDistal { get { return GetEntityReference(HumanBodyBone.LeftRingDistal); } set { SetBoneEntityReference(HumanBodyBone.LeftRingDistal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_LITTLE_METACARPAL", isTitled: true)]
        public EntityReference leftLittleMetacarpal { get { return GetEntityReference(HumanBodyBone.LeftLittleMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.LeftLittleMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_LITTLE_PROXIMAL", isTitled: true)]
        public EntityReference leftLittleProximal { get { return GetEntityReference(HumanBodyBone.LeftLittleProximal); } set { SetBoneEntityReference(HumanBodyBone.LeftLittleProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_LITTLE_MEDIAL", isTitled: true)]
        public EntityReference leftLittleMedial { get { return GetEntityReference(HumanBodyBone.LeftLittleMedial); } set { SetBoneEntityReference(HumanBodyBone.LeftLittleMedial, value?.entity); } }

        [IgnoreMember][ExposedProperty("LEFT_LITTLE_DISTAL", isTitled: true)]
        public EntityReference leftLittleDistal { get { return GetEntityReference(HumanBodyBone.LeftLittleDistal); } set { SetBoneEntityReference(HumanBodyBone.LeftLittleDistal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_SHOULDER", isTitled: true)]
        public EntityReference rightshoulder { get { return GetEntityReference(HumanBodyBone.RightShoulder); } set { SetBoneEntityReference(HumanBodyBone.RightShoulder, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_UPPER_ARM", isTitled: true)]
        public EntityReference rightupperarm { get { return GetEntityReference(HumanBodyBone.RightUpperArm); } set { SetBoneEntityReference(HumanBodyBone.RightUpperArm, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_LOWER_ARM", isTitled: true)]
        public EntityReference rightlowerarm { get { return GetEntityReference(HumanBodyBone.RightLowerArm); } set { SetBoneEntityReference(HumanBodyBone.RightLowerArm, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_HAND", isTitled: true)]
        public EntityReference righthand { get { return GetEntityReference(HumanBodyBone.RightHand); } set { SetBoneEntityReference(HumanBodyBone.RightHand, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_THUMB_METACARPAL", isTitled: true)]
        public EntityReference rightThumbMetacarpal { get { return GetEntityReference(HumanBodyBone.RightThumbMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.RightThumbMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_THUMB_PROXIMAL", isTitled: true)]
        public EntityReference rightThumbProximal { get { return GetEntityReference(HumanBodyBone.RightThumbProximal); } set { SetBoneEntityReference(HumanBodyBone.RightThumbProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_THUMB_DISTAL", isTitled: true)]
        public EntityReference rightThumbDistal { get { return GetEntityReference(HumanBodyBone.RightThumbDistal); } set { SetBoneEntityReference(HumanBodyBone.RightThumbDistal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_INDEX_METACARPAL", isTitled: true)]
        public EntityReference rightIndexMetacarpal { get { return GetEntityReference(HumanBodyBone.RightIndexMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.RightIndexMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_INDEX_PROXIMAL", isTitled: true)]
        public EntityReference rightIndexProximal { get { return GetEntityReference(HumanBodyBone.RightIndexProximal); } set { SetBoneEntityReference(HumanBodyBone.RightIndexProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_INDEX_MEDIAL", isTitled: true)]
        public EntityReference rightIndexMedial { get { return GetEntityReference(HumanBodyBone.RightIndexMedial); } set { SetBoneEntityReference(HumanBodyBone.RightIndexMedial, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_INDEX_DISTAL", isTitled: true)]
        public EntityReference rightIndexDistal { get { return GetEntityReference(HumanBodyBone.RightIndexDistal); } set { SetBoneEntityReference(HumanBodyBone.RightIndexDistal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_MIDDLE_METACARPAL", isTitled: true)]
        public EntityReference rightMiddleMetacarpal { get { return GetEntityReference(HumanBodyBone.RightMiddleMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.RightMiddleMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_MIDDLE_PROXIMAL", isTitled: true)]
        public EntityReference rightMiddleProximal { get { return GetEntityReference(HumanBodyBone.RightMiddleProximal); } set { SetBoneEntityReference(HumanBodyBone.RightMiddleProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_MIDDLE_MEDIAL", isTitled: true)]
        public EntityReference rightMiddleMedial { get { return GetEntityReference(HumanBodyBone.RightMiddleMedial); } set { SetBoneEntityReference(HumanBodyBone.RightMiddleMedial, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_MIDDLE_DISTAL", isTitled: true)]
        public EntityReference rightMiddleDistal { get { return GetEntityReference(HumanBodyBone.RightMiddleDistal); } set { SetBoneEntityReference(HumanBodyBone.RightMiddleDistal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_RING_METACARPAL", isTitled: true)]
        public EntityReference rightRingMetacarpal { get { return GetEntityReference(HumanBodyBone.RightRingMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.RightRingMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_RING_PROXIMAL", isTitled: true)]
        public EntityReference rightRingProximal { get { return GetEntityReference(HumanBodyBone.RightRingProximal); } set { SetBoneEntityReference(HumanBodyBone.RightRingProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_RING_MEDIAL", isTitled: true)]
        public EntityReference rightRingMedial { get { return GetEntityReference(HumanBodyBone.RightRingMedial); } set { SetBoneEntityReference(HumanBodyBone.RightRingMedial, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_RING_DISTAL", isTitled: true)]
        public EntityReference rightRingDistal { get { return GetEntityReference(HumanBodyBone.RightRingDistal); } set { SetBoneEntityReference(HumanBodyBone.RightRingDistal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_LITTLE_METACARPAL", isTitled: true)]
        public EntityReference rightLittleMetacarpal { get { return GetEntityReference(HumanBodyBone.RightLittleMetacarpal); } set { SetBoneEntityReference(HumanBodyBone.RightLittleMetacarpal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_LITTLE_PROXIMAL", isTitled: true)]
        public EntityReference rightLittleProximal { get { return GetEntityReference(HumanBodyBone.RightLittleProximal); } set { SetBoneEntityReference(HumanBodyBone.RightLittleProximal, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_LITTLE_MEDIAL", isTitled: true)]
        public EntityReference rightLittleMedial { get { return GetEntityReference(HumanBodyBone.RightLittleMedial); } set { SetBoneEntityReference(HumanBodyBone.RightLittleMedial, value?.entity); } }

        [IgnoreMember][ExposedProperty("RIGHT_LITTLE_DISTAL", isTitled: true)]
        public EntityReference rightLittleDistal { get { return GetEntityReference(HumanBodyBone.RightLittleDistal); } set { SetBoneEntityReference(HumanBodyBone.RightLittleDistal, value?.entity); } }

        /// <summary>
        /// Display name, also used as the prefix of this class's error log messages.
        /// </summary>
        [IgnoreMember]
        public override string FriendlyName { get { return "Humanoid"; } }

        /// <summary>
        /// Lazily creates an empty reference so callers can always assign .entity. Every bone
        /// touched this way counts toward the 61-entry minimum that CheckBoneMappingStatus
        /// requires.
        /// </summary>
        private EntityReference GetEntityReference(HumanBodyBone bone)
        {
            if(!entitybones.ContainsKey(bone))
            {
                entitybones.Add(bone, new EntityReference());
            }

            return entitybones[bone];
        }

        /// <summary>
        /// Does not unassign the entity from other bones, so one entity can end up on several
        /// bones. Pass true to refresh status right away; batch callers leave it false and run the
        /// check once at the end.
        /// </summary>
        public void SetBoneEntityReference(HumanBodyBone bone, Entity entity, bool autoCheckBoneMappingStatus = false)
        {
            GetEntityReference(bone).entity = entity;
            if (autoCheckBoneMappingStatus)
            {
                CheckBoneMappingStatus();
            }
        }

        /// <summary>
        /// Keeps every dictionary entry and only nulls the entities, so the entry count used by
        /// CheckBoneMappingStatus is unchanged.
        /// </summary>
        public void ClearEntityReferences(bool autoCheckBoneMappingStatus = false)
        {
            foreach (var entity in this.entitybones) {
                entity.Value.entity = null;
            }

            if (autoCheckBoneMappingStatus)
            {
                CheckBoneMappingStatus();
            }
        }

        /// <summary>
        /// Compares by reference over all entries; passing null returns true whenever any bone
        /// entry is unassigned.
        /// </summary>
        public bool IsEntityBinded(Entity entity)
        {
            foreach (var pair in this.entitybones) {
                if (pair.Value.entity == entity) return true;
            }
            return false;
        }

        /// <summary>
        /// The ContainsKey test keeps a lookup of an unmapped bone from adding an empty entry,
        /// unlike the bone properties.
        /// </summary>
        public Entity GetBoneEntity(HumanBodyBone bone)
        {
            if(entitybones.ContainsKey(bone))
                return GetEntityReference(bone)?.entity;
            else
                return null;
        }

        /// <summary>
        /// Adds one item per assigned bone in dictionary order, so an entity assigned to two bones
        /// is listed twice.
        /// </summary>
        public List<Entity> GetAllBoneEntities()
        {
            var entities = new List<Entity>();
            foreach(var bone in this.entitybones)
            {
                if(bone.Value.entity != null)
                {
                    entities.Add(bone.Value.entity);
                }
            }

            return entities;
        }

        /// <summary>
        /// Returns the first bone holding the entity, or the out-of-range value -1 cast to
        /// HumanBodyBone when none does; passing null matches the first unassigned entry.
        /// </summary>
        public HumanBodyBone GetBoneEnum(Entity bone)
        {
            foreach(var boneP in this.entitybones)
            {
                if(boneP.Value.entity == bone)
                {
                    return boneP.Key;
                }
                
            }

            return (HumanBodyBone)(-1);
        }

        /// <summary>
        /// Tries the first default map; if it leaves five or more base bones unmapped (a false
        /// return), the second map is applied. That second application clears and replaces
        /// everything the first one set.
        /// </summary>
        public void EstimateReferencesFromNewton()
        {
            if(!ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetJalvorixDefaultMap())) {
                ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetMotionLibraryDefaultMap());
            }
        }

        public void EstimateReferencesFromKinect()
        {
            ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetKinectDefaultMap());
        }

        /// <summary>
        /// Builds a map from bone to the current entity name for every assigned bone; unassigned
        /// and null entries are left out of the map.
        /// </summary>
        [ExposedMethod]
        public HumanoidCharacterBoneMap CreateNewMapFromReferences()
        {
            var map = new HumanoidCharacterBoneMap();
            foreach (var bone in this.entitybones)
            {
                if (bone.Value != null && bone.Value.entity != null)
                {
                    map[bone.Key] = bone.Value.entity.name;
                }
            }

            return map;
        }

        [ExposedMethod]
        public void AutoMapFromJalvorixConvention()
        {
            ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetJalvorixDefaultMap());
        }

        /// <summary>
        /// Returns whether fewer than five base bones were left unmapped, as computed by
        /// ApplyHumanoidCharacterBoneMap.
        /// </summary>
        [ExposedMethod]
        public bool AutoMapFromMotionLibraryConvention() => ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetMotionLibraryDefaultMap());

        [ExposedMethod]
        public void AutoMapFromHumanIKConvention()
        {
            // After the general name mapping, the chest is re-derived from the spine chain,
            // overriding whatever the map assigned to it.
            var humanIkMap = DefaultHumanoidMaps.GetHumanIKDefaultMap();
            ApplyHumanoidCharacterBoneMap(humanIkMap);
            SetupChestBone(humanIkMap.matchingPattern);
        }

        [ExposedMethod]
        public void AutoMapFromUEConvention()
        {
            // Applies the default map without any chest post-processing.
            var humanIkMap = DefaultHumanoidMaps.GetUEDefaultMap();
            ApplyHumanoidCharacterBoneMap(humanIkMap);
        }

        [ExposedMethod]
        public void AutoMapFromBipedConvention()
        {
            var humanIkMap = DefaultHumanoidMaps.GetBipedDefaultMap();
            ApplyHumanoidCharacterBoneMap(humanIkMap);
        }

        /// <summary>
        /// Walks down from the spine entity, each step looking for a child whose name matches
        /// "Spine1", "Spine2" and so on under the map's matching pattern, up to "Spine9". For
        /// example, spine → Spine1 → Spine2 with no Spine3 child stops with index 3, giving
        /// num_spine 2, and Spine2 becomes the chest.
        /// </summary>
        private void SetupChestBone(HumanoidCharacterBoneMap.NameMatchingPattern matchingPattern)
        {
            // Handle chest bone setup cause HumanIK pipeline couldn't handle that well
            int num_spine = 0;
            if (spine.entity != null)
            {
                Entity current_entity = spine.entity;
                int index = 1;
                // The bound of 10 caps the walk at nine levels; if all nine are found, index ends
                // at 10 and num_spine is 9.
                for (; index < 10; index++)
                {
                    bool found = false;
                    foreach (var child in current_entity.children)
                    {
                        if (DoesEntityNameMatchMappedBoneName(child.name, "Spine" + index, matchingPattern))
                        {
                            current_entity = child;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        break;
                    }
                }

                // index is one past the last level found, so subtracting one gives the number of
                // matched spine children; with zero matches the chest is left unchanged.
                num_spine = index - 1;
                if (num_spine > 0)
                {
                    // Clears the deepest spine entity from the first bone that held it before
                    // assigning it to Chest, so it does not stay mapped twice.
                    RemoveBoneMappingFor(current_entity);
                    SetBoneEntityReference(HumanBodyBone.Chest, current_entity);
                }
            }
        }

        /// <summary>
        /// Stops after the first match, so if the entity was assigned to several bones only the
        /// first in dictionary order is cleared.
        /// </summary>
        private void RemoveBoneMappingFor(Entity entity)
        {
            foreach(var entry in this.entitybones) {
                if (entry.Value.entity == entity)
                {
                    entry.Value.entity = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Scans every entity in the hierarchy under the owning entity. Each entity claims at most
        /// one bone: the first bone in enumerator order whose mapped name it matches. When several
        /// entities match the same bone, the one visited last in the traversal wins, because each
        /// later match overwrites the earlier one.
        /// </summary>
        private Dictionary<HumanBodyBone, Entity> MapCharacterMapToEntities(HumanoidCharacterBoneMap characterBoneMap)
        {
            Dictionary<HumanBodyBone, Entity> boneToEntities = new();
            var enumerable = new AllEntitiesInHierarchyEnumerable(this.entity);
            foreach (var e in enumerable) {
                foreach (var bone in new HumanBodyBoneAllEnumerator()) {
                    var boneName = characterBoneMap[bone];
                    // Bones with no name in the map are skipped, so an empty name never matches
                    // every entity under the Contains, Pre or Post patterns.
                    if(!string.IsNullOrEmpty(boneName) && DoesEntityNameMatchMappedBoneName(e.name, boneName, characterBoneMap.matchingPattern)) {
                        boneToEntities[bone] = e;
                        break;
                    }
                }
            }
            return boneToEntities;
        }

        /// <summary>
        /// Compares case-insensitively by lowering both sides; for example under Pre, "LeftArm_01"
        /// matches "leftarm". Any pattern value outside the four handled cases never matches.
        /// </summary>
        private bool DoesEntityNameMatchMappedBoneName(string entityName, string boneName, HumanoidCharacterBoneMap.NameMatchingPattern matchingPattern)
        {
            return matchingPattern switch {
                HumanoidCharacterBoneMap.NameMatchingPattern.Exact => entityName.ToLowerInvariant() == boneName.ToLowerInvariant(),
                HumanoidCharacterBoneMap.NameMatchingPattern.Contains => entityName.ToLowerInvariant().Contains(boneName.ToLowerInvariant()),
                HumanoidCharacterBoneMap.NameMatchingPattern.Pre => entityName.ToLowerInvariant().StartsWith(boneName.ToLowerInvariant()),
                HumanoidCharacterBoneMap.NameMatchingPattern.Post => entityName.ToLowerInvariant().EndsWith(boneName.ToLowerInvariant()),
                _ => false
            };
        }

        /// <summary>
        /// Not serialized; ApplySelectedMap does nothing until some caller sets it.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Selected Character Map", editable: false)]
        public HumanoidCharacterBoneMap selectedMap { get; set; }

        [ExposedMethod]
        public void ApplySelectedMap()
        {
            if (selectedMap != null) {
                ApplyHumanoidCharacterBoneMap(selectedMap);
            }
        }

        /// <summary>
        /// Rebuilds the mapping for every bone index from 0 up to the base plus roll count: each
        /// bone is first cleared, then assigned its matched entity if there is one. Bones outside
        /// that range keep their current entities.
        /// </summary>
        public bool ApplyHumanoidCharacterBoneMap(HumanoidCharacterBoneMap characterBoneMap) 
        {
            var cbm = MapCharacterMapToEntities(characterBoneMap);

            // lenHeld counts matched base bones; lenOptional counts every base bone index, so it
            // ends equal to BONES_BASE_COUNT.
            int lenHeld = 0;
            int lenOptional = 0;
            for (int i = 0; i < HumanBodyPose.BONES_BASE_COUNT + HumanBodyPose.BONES_ROLL_COUNT; i++) 
            {
                // Relies on the enum values being the consecutive integers 0 upward over the base
                // bones followed by the roll bones.
                HumanBodyBone b = (HumanBodyBone)i;
                GetEntityReference(b).entity = null;
                if (cbm.TryGetValue(b, out Entity entity)) {
                    // Each entity appears at most once among the matches, but it may still sit on
                    // a bone not yet cleared by this loop; removing it first prevents a double
                    // assignment.
                    RemoveBoneMappingFor(entity);
                    SetBoneEntityReference(b, entity);
                    if(i < HumanBodyPose.BONES_BASE_COUNT)
                        lenHeld += 1;
                }
                if(i < HumanBodyPose.BONES_BASE_COUNT)
                    lenOptional += 1;
            }

            // The loop touched every base and roll bone through GetEntityReference, which fills
            // the dictionary with entries before the status check counts them.
            this.CheckBoneMappingStatus();
            // The difference is the number of unmapped base bones; for example 3 unmapped gives 3
            // < 5 and true, while 5 unmapped gives false.
            return lenOptional - lenHeld  < 5;
        }

        [ExposedMethod]
        public void RestoreToReferencePose()
        {
            if (referencePose == null)
            {
                _logger.Error(FriendlyName + " - " + "referencePose" + " not set!");
                return;
            }

            this.ApplyPose(referencePose);
            referencePose.InitializeRollRotations(this);
        }

        [ExposedMethod]
        public void MakeAStraightPose()
        {
            if (referencePose == null)
            {
                _logger.Error(FriendlyName + " - " + "referencePose" + " not set!");
                return;
            }

            RestoreToReferencePose();
            // Rotations of +π/2 and −π/2 passed as the roll argument, which rotates about the Z
            // axis; the left arm uses the positive one and the right arm the negative one.
            var quatYaw = Quaternion.CreateFromYawPitchRoll(0, 0, Mathf.Pi / 2);
            var quatYawN = Quaternion.CreateFromYawPitchRoll(0, 0, -Mathf.Pi / 2);

            // Composes the quarter turn with the reference rotation, so the result depends only on
            // the stored pose and not on the current arm rotation.
            var qLeftUpperArm = quatYaw * referencePose.GetRotation(HumanBodyBone.LeftUpperArm);
            var qRightUpperArm = quatYawN * referencePose.GetRotation(HumanBodyBone.RightUpperArm);

            leftupperarm.entity.transform.SetModelRotation(qLeftUpperArm);
            rightupperarm.entity.transform.SetModelRotation(qRightUpperArm);
        }

        /// <summary>
        /// Tests the pose through dot products of unit vectors. The core test needs hips, chest,
        /// both upper arms and both hands; doEnhanceChecks also tests legs, forearms and head.
        /// score is 0 on the early exits, otherwise the larger squared arm dot product, so it
        /// ranges from 0 up to 0.0625 and lower means arms closer to perpendicular.
        /// </summary>
        public bool IsTPose(out float score, bool doEnhanceChecks = false)
        {
            score = 0;

            if (hip.entity == null || chest.entity == null)
                return false;

            // Unit vector from hips to chest, used as the body's vertical axis in every following
            // comparison.
            Vector3 back = Vector3.Normalize(chest.entity.transform.position - hip.entity.transform.position);

            if (lefthand.entity == null || righthand.entity == null || leftupperarm.entity == null || rightupperarm.entity == null)
                return false;

            Vector3 leftArm = Vector3.Normalize(lefthand.entity.transform.position - leftupperarm.entity.transform.position);
            Vector3 rightArm = Vector3.Normalize(righthand.entity.transform.position - rightupperarm.entity.transform.position);

            // The absolute dot product ignores the arm's direction, so an arm pointing along or
            // against the back axis counts the same.
            float lar = Mathf.Abs(Vector3.Dot(leftArm, back));
            float rar = Mathf.Abs(Vector3.Dot(rightArm, back));

            // An absolute dot product of 0.25 is about 75.5 degrees, so each arm must lie within
            // roughly 14.5 degrees of perpendicular to the back; for example a dot of 0.2 passes
            // and contributes 0.04 to score.
            if (lar > 0.25f || rar > 0.25f)
                return false;

            score = Mathf.Max(lar * lar, rar * rar);

            // score is assigned before these checks, so a false result from here can still come
            // with a nonzero score.
            if (doEnhanceChecks)
            {
                if (rightupperleg.entity == null || rightfoot.entity == null || leftupperleg.entity == null || leftfoot.entity == null || leftlowerarm.entity == null || rightlowerarm.entity == null)
                    return false;

                // Each leg vector runs from the foot up to the upper leg of one side.
                Vector3 leftLeg = Vector3.Normalize(rightupperleg.entity.transform.position - rightfoot.entity.transform.position);
                Vector3 rightLeg = Vector3.Normalize(leftupperleg.entity.transform.position - leftfoot.entity.transform.position);

                var llr = Mathf.Abs(Vector3.Dot(leftLeg, back));
                var lrr = Mathf.Abs(Vector3.Dot(rightLeg, back));

                // 0.85 is about 31.8 degrees, so each leg must lie within that angle of the back
                // axis, in either direction.
                if (llr < 0.85f || lrr < 0.85f)
                    return false;

                Vector3 linkedLeftLeg = Vector3.Normalize(lefthand.entity.transform.position - leftlowerarm.entity.transform.position);
                Vector3 linkedLeftLegT = Vector3.Normalize(leftlowerarm.entity.transform.position - leftupperarm.entity.transform.position);

                // Forearm and upper arm directions must agree to the same 0.85 bound, so a
                // strongly bent elbow fails.
                var llc = Mathf.Abs(Vector3.Dot(linkedLeftLeg, linkedLeftLegT));

                if (llc < 0.85f)
                    return false;

                Vector3 linkedRightLeg = Vector3.Normalize(righthand.entity.transform.position - rightlowerarm.entity.transform.position);
                Vector3 linkedRightLegT = Vector3.Normalize(rightlowerarm.entity.transform.position - rightupperarm.entity.transform.position);

                var lrc = Mathf.Abs(Vector3.Dot(linkedRightLeg, linkedRightLegT));

                if (lrc < 0.85f)
                    return false;

                if (head.entity == null)
                    return false;

                // The chest-to-head direction must also line up with the hips-to-chest axis within
                // the 0.85 bound.
                Vector3 head2back = Vector3.Normalize(head.entity.transform.position - chest.entity.transform.position);

                var scalarDot = Mathf.Abs(Vector3.Dot(head2back, back));

                if (scalarDot < 0.85f)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Leg bones are excluded and keep whatever rotation they currently have, since this method
        /// does not restore the reference pose first. Every other mapped base bone gets the
        /// inverted A-pose rotation for that bone composed with its reference rotation; useUE5Pose
        /// selects which stored A pose is loaded.
        /// </summary>
        public void BackTransformFromAPoseToTPose(bool useUE5Pose = false)
        {
            Span<HumanBodyBone> exceptions = stackalloc HumanBodyBone[8] {
                HumanBodyBone.LeftUpperLeg,
                HumanBodyBone.LeftLowerLeg,
                HumanBodyBone.LeftFoot,
                HumanBodyBone.LeftToes,

                HumanBodyBone.RightUpperLeg,
                HumanBodyBone.RightLowerLeg,
                HumanBodyBone.RightFoot,
                HumanBodyBone.RightToes,
            };
            // A read-only view so the span can be passed to Contains.
            ReadOnlySpan<HumanBodyBone> exceptions0 = exceptions;

            var humanTPose = useUE5Pose ? EntityFactory.LoadMannyTPose() : EntityFactory.LoadMannequinTPose();
            var humanAPose = useUE5Pose ? EntityFactory.LoadMannyAPose() : EntityFactory.LoadMannequinAPose();

            foreach (var bone in new HumanBodyBoneBaseEnumerator()) {
                if (Contains<HumanBodyBone>(exceptions0, bone)) {
                    continue;
                }

                TransformComponent targetBone = this.GetBoneEntity(bone)?.transform;
                if (targetBone != null) {
                    var quatReference = this.referencePose.GetRotation(bone);
                    var quatTPose = humanAPose.GetRotation(bone).Invert() * quatReference;
                    targetBone.SetModelRotation(quatTPose);
                }
            }
        }

        /// <summary>
        /// Does nothing but log an error when there is no reference pose. Otherwise restores the
        /// reference pose, then sets each mapped non-leg base bone to the A-pose rotation composed
        /// with its reference rotation. Legs stay at the reference pose.
        /// </summary>
        [ExposedMethod]
        public void MakeAnAPose(bool useUE5Pose = false)
        {
            if (this.referencePose == null) {
                this._logger.Error(FriendlyName + " - " + "referencePose" + " not set!");
                return;
            }

            RestoreToReferencePose();

            Span<HumanBodyBone> exceptions = stackalloc HumanBodyBone[8] {
                HumanBodyBone.LeftUpperLeg,
                HumanBodyBone.LeftLowerLeg,
                HumanBodyBone.LeftFoot,
                HumanBodyBone.LeftToes,

                HumanBodyBone.RightUpperLeg,
                HumanBodyBone.RightLowerLeg,
                HumanBodyBone.RightFoot,
                HumanBodyBone.RightToes,
            };
            ReadOnlySpan<HumanBodyBone> exceptions0 = exceptions;

            var humanAPose = useUE5Pose ? EntityFactory.LoadMannyAPose() : EntityFactory.LoadMannequinAPose();

            foreach (var bone in new HumanBodyBoneBaseEnumerator()) {
                if (Contains<HumanBodyBone>(exceptions0, bone)) {
                    continue;
                }

                TransformComponent targetBone = this.GetBoneEntity(bone)?.transform;
                if (targetBone != null) {
                    targetBone.SetModelRotation(humanAPose.GetRotation(bone) * referencePose.GetRotation(bone));
                }
            }
        }

        /// <summary>
        /// Linear scan with no allocation, enough for the short exception lists built on the stack
        /// in the pose helpers.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool Contains<T>(ReadOnlySpan<T> span, T item) where T : unmanaged
        {
            for (int index = 0; index < span.Length; index++) {
                if (span[index].Equals(item)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Restores the reference pose, then applies the stored relaxed pose to every mapped base
        /// bone except the two hands and the listed distal finger bones, which keep their reference
        /// rotations.
        /// </summary>
        [ExposedMethod]
        public void MakeARelaxTPose()
        {
            if (this.referencePose == null) {
                this._logger.Error("referencePose" + " not set!");
                return;
            }

            RestoreToReferencePose();

            ReadOnlySpan<HumanBodyBone> exceptions0 = stackalloc HumanBodyBone[10] {
                    HumanBodyBone.LeftHand,
                    HumanBodyBone.RightHand,

                    HumanBodyBone.LeftThumbDistal,
                    HumanBodyBone.LeftIndexDistal,
                    HumanBodyBone.LeftMiddleDistal,
                    HumanBodyBone.LeftRingDistal,

                    HumanBodyBone.RightThumbDistal,
                    HumanBodyBone.RightIndexDistal,
                    HumanBodyBone.RightMiddleDistal,
                    HumanBodyBone.RightRingDistal,
            };

            var humanPose = EntityFactory.LoadRelaxTPose();

            foreach (var bone in new HumanBodyBoneBaseEnumerator()) {
                var targetBone = this.GetBoneEntity(bone)?.transform;
                // Nulling targetBone on a match folds the exception test into the same skip used
                // for unmapped bones.
                for (int i = 0; i < exceptions0.Length; i++) {
                    if (exceptions0[i] == bone) {
                        targetBone = null;
                        break;
                    }
                }
                if (targetBone == null) {
                    continue;
                }

                targetBone.SetModelRotation(humanPose.GetRotation(bone) * referencePose.GetRotation(bone));
            }
        }

        [ExposedMethod]
        public void MakeABipedTPose()
        {
            if (this.referencePose == null) {
                this._logger.Error("referencePose" + " not set!");
                return;
            }

            this.RestoreToReferencePose();
            var humanPose = EntityFactory.LoadBipedTPose();

            foreach (HumanBodyBone bone in stackalloc HumanBodyBone[6] { HumanBodyBone.LeftUpperArm, HumanBodyBone.LeftLowerArm, HumanBodyBone.LeftHand, HumanBodyBone.RightUpperArm, HumanBodyBone.RightLowerArm, HumanBodyBone.RightHand })
            {
                TransformComponent bone2 = GetBoneEntity(bone)?.transform;
                if (bone2 == null) {
                    continue;
                }

                bone2.SetModelRotation(humanPose.GetRotation(bone) * referencePose.GetRotation(bone));
            }
        }

        /// <summary>
        /// Sets the local rotation of the same six arm and hand bones to identity, skipping
        /// unmapped ones; it does not restore the reference pose, so every other bone keeps its
        /// current rotation.
        /// </summary>
        [ExposedMethod]
        public void ZeroRotationsOnFingers()
        {
            var humanPose = EntityFactory.LoadBipedTPose();

            foreach (HumanBodyBone bone in stackalloc HumanBodyBone[6] { HumanBodyBone.LeftUpperArm, HumanBodyBone.LeftLowerArm, HumanBodyBone.LeftHand, HumanBodyBone.RightUpperArm, HumanBodyBone.RightLowerArm, HumanBodyBone.RightHand }) {
                TransformComponent bone2 = GetBoneEntity(bone)?.transform;
                if (bone2 == null) {
                    continue;
                }

                bone2.SetLocalRotation(Quaternion.Identity);
            }
        }

        /// <summary>
        /// Registered for synchronization under APPLY_POSE. Only the hips get a position, set in
        /// model space from the pose, and every mapped base bone gets its rotation through the
        /// rotation property rather than SetModelRotation. Looking bones up through
        /// GetEntityReference adds entries for unmapped base bones.
        /// </summary>
        [Syncable(HumanoidComponent.APPLY_POSE)]
        public void ApplyPose(HumanBodyPose pose) 
        {
            foreach (var bone in new HumanBodyBoneBaseEnumerator()) {
                var targetBone = GetEntityReference(bone)?.entity;

                if (targetBone != null) {

                    if (bone == HumanBodyBone.Hips) {
                        targetBone.transform.SetModelPosition(pose.HipPosition);
                    }

                    targetBone.transform.rotation = pose.GetRotation(bone);
                }
            }
        }

        /// <summary>
        /// Captures the current bone rotations as the new reference pose. The mapping status is
        /// checked before the reference pose status, because the reference pose status depends on
        /// the mapping status.
        /// </summary>
        [ExposedMethod]
        public void SetAsReferencePose()
        {
            referencePose.InitializeFromHumanoid(this);

            CheckBoneMappingStatus();
            CheckReferencePoseStatus();
        }

        /// <summary>
        /// Runs after MessagePack fills the fields: the pose finishes its own deserialization, then
        /// each stored reference is resolved against the owning entity's world. Resolution is
        /// skipped when the component is not yet attached, and a null dictionary is replaced with
        /// an empty one. Status is recomputed in the same order as in SetAsReferencePose.
        /// </summary>
        public void OnDeserialize()
        {
            this.referencePose.OnDeserialize();
            if (this.entitybones != null) {
                if (this.entity != null) {
                    foreach (var bone in entitybones) {
                        bone.Value?.Deserialize(this.entity.world);
                    }
                }
            } else {
                InitializeEntityReferences();
            }

            CheckBoneMappingStatus();
            CheckReferencePoseStatus();
        }

        /// <summary>
        /// Starts from false so a mapping warning or error always leaves it false, whatever the
        /// pose holds.
        /// </summary>
        private void CheckReferencePoseStatus()
        {
            referencePoseStatus = false;

            if (status == Status.WARNING || status == Status.ERROR)
            {
                return;
            }

            referencePoseStatus = referencePose != null && !referencePose.IsIdentity();
        }

        /// <summary>
        /// Returns whether the change was accepted. WARNING or READY is taken only while status is
        /// NONE or READY, and ERROR only while status is not already ERROR; NONE is never accepted
        /// here. Within one check the first warning text sticks, and the first error replaces it
        /// and then sticks.
        /// </summary>
        private bool ChangeStatus(Status newStatus, string reason)
        {
            if ((newStatus == Status.WARNING || newStatus == Status.READY) && status != Status.WARNING && status != Status.ERROR)
            {
                status = newStatus;
                statusText = reason;
                onStatusChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
            else if (newStatus == Status.ERROR && status != Status.ERROR)
            {
                status = newStatus;
                statusText = reason;
                onStatusChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets status directly to NONE without raising the event, so ChangeStatus can accept
        /// fresh levels for this pass, then rebuilds bonesStatus with NONE for every base bone.
        /// </summary>
        public void CheckBoneMappingStatus()
        {
            status = Status.NONE;
            bonesStatus.Clear();
            foreach (var bone in new HumanBodyBoneBaseEnumerator()) {
                bonesStatus.Add(bone, Status.NONE);
            }

            int total = 0;
            int ready = 0;

            // With fewer than 61 entries the check stops here, leaving every bone NONE, status
            // NONE and statusText unchanged.
            if (this.entitybones.Count < 61)
                return;

            foreach (var bodyPart in HumanoidCharacterMapping.bodyParts)
            {
                // True when at least one bone of the body part holds a valid reference.
                bool notParsedYet = bodyPart.nodes.FindIndex(n => this.entitybones.TryGetValue(n, out EntityReference reference) && reference.IsValid()) >= 0;

                // Only required body parts count toward total, and such a part counts as ready
                // when any one of its bones is valid.
                if (!bodyPart.optional)
                {
                    total++;
                    ready += notParsedYet ? 1 : 0;
                }

                foreach (var bone in bodyPart.nodes)
                {
                    Status newStatus = Status.NONE;

                    if (this.entitybones.TryGetValue(bone, out EntityReference reference) && reference.IsValid())
                    {
                        newStatus = Status.READY;
                    }
                    else if (notParsedYet && !bodyPart.optional)
                    {
                        newStatus = Status.WARNING;
                        ChangeStatus(Status.WARNING, "Bone " + bone + " is not Assigned");
                    }
                    else if (!bodyPart.optional)
                    {
                        // Required part with no valid bone at all: the bone is marked ERROR only
                        // if ChangeStatus accepts it. Once one error is set, later bones in this
                        // situation are left NONE. Bones of optional parts that are missing stay
                        // NONE.
                        if (ChangeStatus(Status.ERROR, "Body Part " + bodyPart.bodyPart + " assigment is Required!"))
                        {
                            newStatus = Status.ERROR;
                        }
                    }

                    // The indexer setter also adds bones that were not among the base enumerator
                    // entries.
                    bonesStatus[bone] = newStatus;
                }
            }
            // READY is reached only when no warning or error was raised in this pass and every
            // required part has at least one valid bone.
            if (status == Status.NONE && ready == total)
            {
                ChangeStatus(Status.READY, STATUS_READY);
            }
        }

        /// <summary>
        /// Wire form of one bone assignment for SynchronizeMapping: the bone plus the identifier of
        /// the entity to resolve, serialized under the keys "Bone" and "EntityReferenceGUID".
        /// </summary>
        [MessagePackObject]
        public struct BoneToEntityReference
        {
            [Key("Bone")]
            public HumanBodyBone bone;

            [Key("EntityReferenceGUID")]
            public Guid entityReferenceGUID;
        }

        [Syncable(HumanoidComponent.SYNCHRONIZE_MAPPING)]
        public void SynchronizeMapping(BoneToEntityReference[] boneToEntityReferences)
        {
            foreach (var boneToEntityReference in boneToEntityReferences) {
                var entityReference = new EntityReference {entityId = boneToEntityReference.entityReferenceGUID};
                entitybones[boneToEntityReference.bone] = entityReference;
                entityReference.Deserialize(this.entity.world);
            }

        }

        /// <summary>
        /// This component's own segment in a synchronized member path: its guid as a string.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();

        /// <summary>
        /// Full path built from the owning entity's path with this component's segment appended.
        /// </summary>
        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);
    }
}
