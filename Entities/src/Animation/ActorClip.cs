/*
 * Defines an animation clip for an actor whose layers are sorted into roles (body, hands, face,
 * device-specific or root) based on their constraints and the live-input components their
 * animatables target, and then looked up by role. On clip enter it zeroes the IK model's input
 * weight and saves the actor's root transform, then applies the root transform stored in the clip.
 * On leave it restores both. Other queries read locomotion and snap-spacing state from constraints
 * and curves on the body or SmartsuitPro layer. Root-layer creation and keying go through
 * ActorClipExtensions, and loading rebuilds the SmartsuitPro layer's curve shortcuts when needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using static Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro.SensorBodyModel;
using Entities.Synchronization;
using EntityTypes;
using EntityTypes.Color;
using MessagePack;
using JetBrains.Annotations;

namespace Entities.Animation
{
    /// <summary>
    /// MessagePack writes members under the string names in their Key attributes, while members
    /// marked IgnoreMember exist only at runtime.
    /// </summary>
    [JetBrains.Annotations.UsedImplicitly(JetBrains.Annotations.ImplicitUseTargetFlags.WithMembers)]
    [MessagePackObject(keyAsPropertyName:false)]
    public class ActorClip : AnimationClip, IActorClip
    {
        /// <summary>
        /// These are the names under which the three root-transform setters at the end of the class
        /// are marked Syncable.
        /// </summary>
        public const string SET_ROOT_TRANSFORM_POSITION = "set_root_transform_position";
        public const string SET_ROOT_TRANSFORM_ROTATION = "set_root_transform_rotation";
        public const string SET_ROOT_TRANSFORM_SCALE = "set_root_transform_scale";

        /// <summary>
        /// Roles are bit flags; combined roles such as SmartsuitPro are Body plus Jalvorix, so a
        /// lookup by Body also matches a SmartsuitPro layer.
        /// </summary>
        [Flags]
        public enum LayerRole
        {
            [Description("None")] None=0,
            
            [Description("Body")]  Body=1,
            [Description("Hand")]  Hand=1<<1,
            [Description("Face")] Face=1<<2,
            [Description("Global Positioning")]GlobalPos = 1<<7,
            [Description("Root")]Root = 1<<8,

            /// <summary>
            /// Left, Right, Jalvorix and Other carry no Description because they are only modifiers
            /// combined into the named roles.
            /// </summary>
            Left = 1 << 3,
            Right = 1 << 4,
            Jalvorix = 1 << 5,
            Other = 1 << 6,

            /// <summary>
            /// HandLeft and HandRight combine Hand with a side, so LeftSmartglove (Hand | Jalvorix
            /// | Left) contains every bit of HandLeft and is returned by GetLeftHandLayer.
            /// </summary>
            [Description("Left hand")]HandLeft = Hand|Left,
            [Description("Right hand")]HandRight = Hand|Right,

            [Description("Smartsuit Pro")]SmartsuitPro = Body | Jalvorix,
            [Description("Smartglove")]Smartglove = Hand | Jalvorix,
            [Description("Smartglove")]LeftSmartglove = Hand | Jalvorix| Left,
            [Description("Smartglove")]RightSmartglove = Hand | Jalvorix| Right ,
            [Description("Jalvorix Face Capture")]JalvorixFace = Face | Jalvorix,
            /// <summary>
            /// 1 &lt;&lt; 7 is the GlobalPos bit, so CoilPro equals GlobalPos | Jalvorix.
            /// </summary>
            [Description("Jalvorix Coil Pro")]CoilPro = Jalvorix | 1 << 7,
        }

        /// <summary>
        /// The serialized key names differ from the property names, and changing them would stop
        /// previously saved data from filling these properties.
        /// </summary>
        [Key("simulationState")]
        public SensorBodyModelRuntimeData sensorBodyModelRuntimeData { get; set; }
        [Key("simulationTrimState")]
        public SensorBodyModelRuntimeData sensorBodyModelRuntimeDataTrimmed { get; set; }

        /// <summary>
        /// The root pose stored in the clip, which ApplyStoredRootTransform pushes onto the actor.
        /// Rotation and scale start at identity and one, so a new clip leaves the actor unrotated
        /// and unscaled.
        /// </summary>
        [Key("rootPosition")]
        public Vector3 rootPosition { get; set; }
        
        [Key("rootRotation")]
        public Quaternion rootRotation { get; set; } = Quaternion.Identity;

        [Key("rootScale")]
        public Vector3 rootScale { get; set; } = Vector3.One;

        /// <summary>
        /// A runtime-only copy of the actor's root transform, taken in OnClipEnter and written back
        /// in OnClipLeave.
        /// </summary>
        [Obsolete("See https://issues.example/ENG-1375/remove-roottransformkeeper")]
        [IgnoreMember]
        readonly Transform _rootTransformKeeper = new Transform();

        /// <summary>
        /// The IK input weight saved on clip enter. Null means no KinematicModelComponent was found
        /// then, so OnClipLeave has nothing to restore.
        /// </summary>
        [IgnoreMember]
        float? _inputControlWeightKeeper;

        /// <summary>
        /// Parameterless constructor used by MessagePack when reading a clip.
        /// </summary>
        [SerializationConstructor]
        public ActorClip(){}

        /// <summary>
        /// A null mainTarget passes null on to SetMainTarget instead of throwing here.
        /// </summary>
        public ActorClip(NewtonComponent mainTarget)
        {
            SetMainTarget(mainTarget?.animatableComponent);
        }

        internal override void OnClipEnter()
        {
            base.OnClipEnter();

            var mainTargetNewton = GetMainTargetNewton();
            //if main target is being controlled by an ik, disable it for the playback
            if (mainTargetNewton?.entity.TryGetComponent<KinematicModelComponent>(out var k) == true)
            {
                // Weight 0 removes live input control from the IK model so playback alone drives
                // the pose. The weight it had is kept so OnClipLeave can put it back.
                _inputControlWeightKeeper = k.InputControlWeight;
                k.SetInputControlWeight(0);
            }
            // The current root transform is captured before ApplyStoredRootTransform overwrites
            // it. In the other order, OnClipLeave would restore the clip's pose instead of where
            // the actor stood.
            var mainTargetTransform = mainTargetNewton?.entity?.root?.transform;
            // Without a root transform nothing is saved or applied, although the IK weight may
            // already have been zeroed above.
            if(mainTargetTransform==null)return;
            //store root transform
            _rootTransformKeeper.Set(mainTargetTransform.localPosition, mainTargetTransform.localRotation, mainTargetTransform.position, mainTargetTransform.rotation, mainTargetTransform.localScale);
            // apply the stored root transform of the clip
            ApplyStoredRootTransform();
        }

        /// <summary>
        /// Undoes OnClipEnter: it restores the saved IK weight, then moves the actor back to the
        /// transform captured on enter.
        /// </summary>
        internal override void OnClipLeave()
        {
            base.OnClipLeave();
            //give control back to the ik once playback ends, with the weight it had before
            if (_inputControlWeightKeeper is { } inputControlWeight &&
                GetMainTargetNewton()?.entity.TryGetComponent<KinematicModelComponent>(out var k) == true)
            {
                k.SetInputControlWeight(inputControlWeight);
            }
            // Cleared so that a later leave without a matching enter does not reapply an old
            // weight.
            _inputControlWeightKeeper = null;
            var mainTargetTransform = GetMainTargetNewton()?.entity?.root?.transform;
            if (mainTargetTransform == null) return;
            // World position and rotation are restored, matching the world values
            // ApplyStoredRootTransform set.
            mainTargetTransform.SetWorldPosition( _rootTransformKeeper.position);
            mainTargetTransform.SetWorldRotation(_rootTransformKeeper.rotation);
            mainTargetTransform.localScale = _rootTransformKeeper.lossyScale;
        }

        /// <summary>
        /// Writes rootPosition and rootRotation as world values and rootScale as local scale onto
        /// the main target's root transform. Does nothing when there is no such transform.
        /// </summary>
        public void ApplyStoredRootTransform()
        {
            var mainTargetTransform = GetMainTargetNewton()?.entity?.root?.transform;
            if (mainTargetTransform == null) return;
            // A zero-length quaternion or scale would collapse the actor, so it is replaced by
            // identity or one, and the replacement is written back into the clip. Example:
            // rootScale (0,0,0) has squared length 0 < float.Epsilon, so it becomes (1,1,1).
            if(rootRotation.LengthSquared()<float.Epsilon)rootRotation = Quaternion.Identity;
            if(rootScale.LengthSquared()<float.Epsilon)rootScale = Vector3.One;

            mainTargetTransform.SetWorldPosition(rootPosition);
            mainTargetTransform.SetWorldRotation(rootRotation);
            mainTargetTransform.localScale = rootScale;
        }

        /// <summary>
        /// Captures world position and rotation but local scale, the same mix that
        /// ApplyStoredRootTransform writes back.
        /// </summary>
        public void StoreRootTransform(TransformComponent transform)
        {
            rootPosition = transform.position;
            rootRotation = transform.rotation;
            rootScale = transform.localScale;
        }

        /// <summary>
        /// Ignores the success flag and returns the out value; callers in this class and in
        /// ActorClipExtensions null-check it.
        /// </summary>
        public NewtonComponent GetMainTargetNewton()
        {
            TryGetMainTargetEntityComponent<NewtonComponent>(out var mainTargetNewton);
            return mainTargetNewton;
        }
        
        /// <summary>
        /// Lookups match by flag containment, so GetBodyLayer can return a SmartsuitPro layer and
        /// GetFaceLayer a JalvorixFace layer, whichever matching layer comes first.
        /// </summary>
        public TimeActionInstanceLayer GetBodyLayer() => GetLayerByRole(LayerRole.Body);
        public TimeActionInstanceLayer GetLeftHandLayer() => GetLayerByRole(LayerRole.HandLeft);
        public TimeActionInstanceLayer GetRightHandLayer() => GetLayerByRole(LayerRole.HandRight);
        public TimeActionInstanceLayer GetFaceLayer() => GetLayerByRole(LayerRole.Face);

        /// <summary>
        /// These explicit interface members return the same layers, typed as BaseLayer.
        /// </summary>
        BaseLayer IActorClip.GetBodyLayer() => GetBodyLayer();
        BaseLayer IActorClip.GetLeftHandLayer() => GetLeftHandLayer();
        BaseLayer IActorClip.GetRightHandLayer() => GetRightHandLayer();
        BaseLayer IActorClip.GetFaceLayer() => GetFaceLayer();

        /// <summary>
        /// Device lookups require the Jalvorix bit, so a plain Body layer is not returned by
        /// GetSmartsuitProLayer.
        /// </summary>
        public TimeActionInstanceLayer GetSmartsuitProLayer() => GetLayerByRole(LayerRole.SmartsuitPro);
        public TimeActionInstanceLayer GetLeftSmartgloveLayer()=> GetLayerByRole(LayerRole.LeftSmartglove);
        public TimeActionInstanceLayer GetRightSmartgloveLayer()=> GetLayerByRole(LayerRole.RightSmartglove);
        public TimeActionInstanceLayer GetJalvorixFaceCaptureLayer()=> GetLayerByRole(LayerRole.JalvorixFace);
        public TimeActionInstanceLayer GetCoilProLayer()=> GetLayerByRole(LayerRole.CoilPro);
        public bool HasBodyLayer() => GetBodyLayer() != null;
        public bool HasRightHandLayer() => GetRightHandLayer() != null;
        public bool HasLeftHandLayer() => GetLeftHandLayer() != null;
        public bool HasFaceLayer() => GetFaceLayer() != null;
        public bool HasCoilProLayer() => GetCoilProLayer() != null;

        /// <summary>
        /// Tuple order is body, left hand, right hand, face.
        /// </summary>
        public (bool, bool, bool, bool) HasLayers()
        {
            return (HasBodyLayer(), HasLeftHandLayer(), HasRightHandLayer(), HasFaceLayer());
        }

        /// <summary>
        /// Walks the layers, skips any that is not a TimeActionInstanceLayer, and returns the first
        /// whose computed role contains every bit of role. Roles are recomputed on each call.
        /// Because HasFlag(None) is always true, passing None returns the first time-action layer.
        /// Returns null when nothing matches.
        /// </summary>
        public TimeActionInstanceLayer GetLayerByRole(LayerRole role)
        {
            foreach (var baseLayer in GetLayers())
            {
                if (!(baseLayer is TimeActionInstanceLayer timeActionInstanceLayer)) continue;
                var layerRole = GetLayerRole(baseLayer);
                if (layerRole.HasFlag(role)) return timeActionInstanceLayer;
            }

            return null;
        }
        
        /// <summary>
        /// Classifies a layer in two stages. First comes structure: Root for exactly one animatable
        /// with no base constraints, or Body for a locomotion-legacy or foot-kinematic constraint
        /// together with a toe-bend constraint. Then a live-device target, if found, overrides that
        /// result, checked in the order CoilPro, SmartsuitPro, Smartglove, face capture, where the
        /// first match wins. A layer matching none stays Other, which has no Body, Hand or Face
        /// bit.
        /// </summary>
        public static LayerRole GetLayerRole(BaseLayer layer)
        {
            var role = LayerRole.Other;

            if (layer.animatables.Count == 1 && layer.action.baseConstraints.count == 0) 
            {
                role = LayerRole.Root;
            }
            else if ( (layer.GetConstraints<LocomotionLegacyConstraint>()!=null||layer.GetConstraints<FootKinematicConstraint>()!=null)&& layer.GetConstraints<ToeBendConstraint>()!=null )
            {
                role = LayerRole.Body;
            }

            if (layer.TryGetAnimatableTargetLiveComponent<CoilProComponent>("*CoilPro*", out var _))
            {
                role = LayerRole.CoilPro;
            }
            else if (layer.TryGetAnimatableTargetLiveComponent<SmartsuitProComponent>("SmartSuitPro", out var _))
            {
                role = LayerRole.SmartsuitPro;
            }
            else if (layer.TryGetAnimatableTargetLiveComponent<SmartglovesComponent>("Smartglove", out var sg))
            {
                // The glove component's side picks the left or right variant, so two glove layers
                // are told apart by GetLeftHandLayer and GetRightHandLayer.
                role =  sg.IsRight ? LayerRole.RightSmartglove : LayerRole.LeftSmartglove;
            }
            else if (layer.TryGetAnimatableTargetLiveComponent<FaceCaptureComponent>("FaceCaptureKey", out var _))
            {
                role = LayerRole.JalvorixFace;
            }

            return role;
        }

        public Entity GetBodyLayerEntity() => GetDeviceLayerEntity(LayerRole.Body);
        public Entity GetLeftHandLayerEntity() => GetDeviceLayerEntity(LayerRole.HandLeft);
        public Entity GetRightHandLayerEntity() => GetDeviceLayerEntity(LayerRole.HandRight);
        public Entity GetFaceLayerEntity() => GetDeviceLayerEntity(LayerRole.Face);
        public Entity GetCoilProLayerEntity() => GetDeviceLayerEntity(LayerRole.CoilPro);

        /// <summary>
        /// Finds the entity that carries the live-input component for a role. It first tries the
        /// animatable under the role's key, then falls back to the first animatable whose target
        /// entity has any BaseLiveInputComponent. Returns null when the layer is missing or both
        /// searches fail. Example: HandLeft has no case in GetAnimatableKeyByRole, so its key is
        /// "*MainTarget*".
        /// </summary>
        public Entity GetDeviceLayerEntity(LayerRole layerRole)
        {
            var layer = GetLayerByRole(layerRole);
            if (layer == null)
            {
                return null;
            }

            var layerKey = GetAnimatableKeyByRole(layerRole); 
            Entity entity = null;
            if (layer.TryGetAnimatableTargetWithInterface<BaseLiveInputComponent>(layerKey,out var blicin))
            {
                entity = blicin.entity;
            }
            else
            {
                var animatableRef = layer.animatables.Find(e => e.TryGetTargetEntityComponentWithInterface<BaseLiveInputComponent>(out _));
                if (animatableRef != null)
                {
                    animatableRef.TryGetTargetEntity(out entity);
                }
            }

            return entity;
        }

        /// <summary>
        /// Matches roles exactly, not by flags. Body gives "Skeletal", but Face and the plain hand
        /// roles fall through to "*MainTarget*", and both glove sides share "Smartglove".
        /// </summary>
        public string GetAnimatableKeyByRole(LayerRole role)
        {
            return role switch
            {
                LayerRole.CoilPro => "*CoilPro*",
                LayerRole.JalvorixFace =>  "FaceCaptureKey",
                LayerRole.SmartsuitPro =>  "SmartSuitPro",
                LayerRole.LeftSmartglove => "Smartglove",
                LayerRole.RightSmartglove => "Smartglove",
                LayerRole.Body =>  "Skeletal",
                _ =>  "*MainTarget*",
            };
        }
        
        /// <summary>
        /// The first constraint found decides, even when it is inactive. A LocomotionConstraint on
        /// the SmartsuitPro layer is checked before the legacy and foot-kinematic constraints on
        /// the body layer. Returns false when none exists.
        /// </summary>
        public bool IsLocomotionActive()
        {
            if (TryGetLocomotionConstraint(out var lc))
                return lc.isConstraintActive;
            if (TryGetLocomotionLegacyConstraint(out var llc))
                return llc.isConstraintActive;
            if (TryGetFootKinematicConstraint(out var fkc))
                return fkc.isConstraintActive;
            return false;
        }
        
        public bool TryGetLocomotionConstraint(out LocomotionConstraint locomotionConstraint)
        {
            var ta = GetSmartsuitProLayer()?.action as TimeAction;
            locomotionConstraint = ta?.GetFirstConstraintByType<LocomotionConstraint>();
            return locomotionConstraint!=null;
        }

        public bool TryGetLocomotionLegacyConstraint(out LocomotionLegacyConstraint locomotionLegacyConstraint)
        {
            var ta = GetBodyLayer()?.action as TimeAction;
            locomotionLegacyConstraint = ta?.GetFirstConstraintByType<LocomotionLegacyConstraint>();
            return locomotionLegacyConstraint!=null;
        }
        
        public bool TryGetFootKinematicConstraint(out FootKinematicConstraint footKinematicConstraint)
        {
            var ta = GetBodyLayer()?.action as TimeAction;
            footKinematicConstraint = ta?.GetFirstConstraintByType<FootKinematicConstraint>();
            return footKinematicConstraint!=null;
        }

        /// <summary>
        /// Looks only at the body layer's first constraint of type T; a missing layer or constraint
        /// counts as inactive.
        /// </summary>
        private bool IsNewtonConstraintActive<T>() where T : ComponentConstraint<NewtonComponent>
        {
            var ta = GetBodyLayer()?.action as TimeAction;
            var c = ta?.GetFirstConstraintByType<T>();
            if (c != null)
            {
                return c.isConstraintActive;
            }

            return false;
        }

        public bool IsToeBendActive() => IsNewtonConstraintActive<ToeBendConstraint>();
        public bool IsTreadmillActive() => IsNewtonConstraintActive<TreadmillConstraint>();

        /// <summary>
        /// Reads only the first key of the UseSnapSpacing curve on the SmartsuitPro layer, as a
        /// bool. Returns false, with isActive false, when the layer or curve is missing or the
        /// curve is not a FloatCurve.
        /// </summary>
        public bool TryGetIsSnapSpaceActive(out bool isActive)
        {
            var mainTargetPath = "*MainTarget*";
            var snapSpaceActiveRelativePath = "!.LocomotionComponent.UseSnapSpacing";
            var ta = GetSmartsuitProLayer()?.action as TimeAction;
            if (ta != null && ta.TryGetFCurve(mainTargetPath, snapSpaceActiveRelativePath, out var curve))
            {
                if (curve is FloatCurve floatCurve)
                {
                    isActive = floatCurve.GetKeyBoolValue(0);
                    return true;
                }
            }

            isActive = false;
            return false;
        }

        /// <summary>
        /// Same lookup on the SnapSpacing curve, returning its first key's value, or 0 with false.
        /// </summary>
        public bool TryGetSnapSpaceValue(out float snapSpaceValue)
        {
            var mainTargetPath = "*MainTarget*";
            var snapSpaceRelativePath = "!.LocomotionComponent.SnapSpacing";
            var timeAction = GetSmartsuitProLayer()?.action as TimeAction;
            if (timeAction != null && timeAction.TryGetFCurve(mainTargetPath, snapSpaceRelativePath, out var curve))
            {
                if (curve is FloatCurve floatCurve)
                {
                    snapSpaceValue = floatCurve.GetKeyValue(0);
                    return true;
                }
            }

            snapSpaceValue = 0;
            return false;
        }

        /// <summary>
        /// False when there is no body-layer entity or no SmartsuitProComponent under it.
        /// </summary>
        public bool IsSnapspacingAllowed()
        {
            return GetBodyLayerEntity()?.GetComponentInChildren<SmartsuitProComponent>()?.IsSmartsuitPro2 ?? false;
        }

        public TimeAction GetActionForPoseCorrection()
        {
            return GetSmartsuitProLayer()?.timeAction;
        }

        /// <summary>
        /// After the base load, rebuilds the SmartsuitPro layer's curve shortcuts when it has none
        /// or any of them uses the "SmartSuitPro" animatable key. In that case Clear also drops
        /// shortcuts with other keys. The two rebuilt foot shortcuts use "*MainTarget*", so later
        /// loads keep them as they are unless the list is empty.
        /// </summary>
        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);
            var sspLayer = GetSmartsuitProLayer();
            if (sspLayer != null && (sspLayer.curveShortcuts.Count == 0 || sspLayer.curveShortcuts.Any(x => x.AnimatableKey == "SmartSuitPro")))
            {
                sspLayer.curveShortcuts.Clear();
                var leftFootPinPath = "@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLocked";
                var rightFootPinPath = "@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLocked";
                var leftFootPinCurveShortcutName = "Left Foot";
                var rightFootPinCurveShortcutName = "Right Foot";
                var leftPinCurveShortcutColor = new Color(0xBBFF0000);
                var rightPinCurveShortcutColor = new Color(0xBB00FF00);
                sspLayer.curveShortcuts.Add(new CurveReference(leftFootPinCurveShortcutName, "*MainTarget*", leftFootPinPath, leftPinCurveShortcutColor));
                sspLayer.curveShortcuts.Add(new CurveReference(rightFootPinCurveShortcutName, "*MainTarget*", rightFootPinPath, rightPinCurveShortcutColor));
            }
        }
        
        /// <summary>
        /// Only body and hand layers count here; face and CoilPro layers do not.
        /// </summary>
        public bool HasDiagnosticDeviceLayers()
        {
            return HasBodyLayer() || HasLeftHandLayer() || HasRightHandLayer();
        }

        /// <summary>
        /// Counts layers of any kind: true when the clip has more than one layer.
        /// </summary>
        public bool HasAnyLiveDeviceLayers()
        {
            return layers.Count > 1;
        }

        /// <summary>
        /// Returns the existing root layer, or creates one through ActorClipExtensions.AddRootLayer
        /// with the given command lists.
        /// </summary>
        public BaseLayer AddRootLayerIfNotExist(List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {
            return GetLayerByRole(LayerRole.Root) == null ? AddRootLayer(bundledCommands, undoBundledCommands) : GetRootLayer();
        }

        BaseLayer AddRootLayer(List<object> bundledCommands, List<object> undoBundledCommands)
        {
            return ActorClipExtensions.AddRootLayer(this, bundledCommands, undoBundledCommands);
        }

        public BaseLayer GetRootLayer() => GetLayerByRole(LayerRole.Root);
        /// <summary>
        /// Null when no root layer exists.
        /// </summary>
        public TimeAction GetRootAction() => GetLayerByRole(LayerRole.Root)?.timeAction;
        public void KeyRootTransform(Vector3 worldPosition, List<object> creationBundledCommands, List<object> editBundledCommands, List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands, bool autoCreate = true)
        {
            ActorClipExtensions.KeyRootTransform(this, worldPosition, creationBundledCommands, editBundledCommands, undoCreationBundledCommands, undoEditBundledCommands, autoCreate);
        }

        public void UnKeyRootTransform(List<object> bundledCommands, List<object> undoBundledCommands)
        {
            ActorClipExtensions.UnKeyRootTransform(this, bundledCommands, undoBundledCommands);
        }

        /// <summary>
        /// These setters only change the stored values; the actor moves only when
        /// ApplyStoredRootTransform runs.
        /// </summary>
        [Syncable(SET_ROOT_TRANSFORM_POSITION)]
        public void SetRootTransformPosition(Vector3 position)
        {
            rootPosition = position;
        }
        
        [Syncable(SET_ROOT_TRANSFORM_ROTATION)]
        public void SetRootTransformRotation(Quaternion rotation)
        {
            rootRotation = rotation;
        }
        
        [Syncable(SET_ROOT_TRANSFORM_SCALE)]
        public void SetRootTransformScale(Vector3 scale)
        {
            rootScale = scale;
        }
    }
}
