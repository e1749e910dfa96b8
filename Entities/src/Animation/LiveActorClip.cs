using Entities.Abstractions.Helper;
using EntityTypes;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components.LiveInput;
using Entities;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;
using System;
using System.Collections.Generic;
using Entities.Components;
using MessagePack;
using System.Numerics;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using Entities.Components.Animation;
using Entities.Animation.AnimXCurves;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using IWorld = Entities.Persistence.IWorld;

namespace Entities.Animation
{
    /// <summary>
    /// Holds the live device links of one performer track and keeps its layer stack ordered: root
    /// layer first, then body, left glove, right glove, Coil Pro and face.
    /// </summary>
    [MessagePackObject(false)]
    public class LiveActorClip : BaseClip, IActorClip
    {
        [IgnoreMember]
        private readonly ILogger _logger;

        /// <summary>
        /// MessagePack builds instances through this constructor, so it must stay parameterless and
        /// set up the logger.
        /// </summary>
        [SerializationConstructor]
        public LiveActorClip()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<LiveActorClip>();
        }

        /// <summary>
        /// parameterised constructor that sets newton and mainTarget fields
        /// </summary>
        /// <param name="newtonComponent"></param>
        public LiveActorClip(NewtonComponent newtonComponent) : this()
        {
            // The main target follows the newton's animatable component; a null newton leaves both
            // unset.
            newton.component = newtonComponent;
            mainTarget.component = newtonComponent?.animatableComponent;

            // Every clip made with a newton starts with a root layer, which the order calculations
            // below treat as index 0.
            AddRootLayer(null, null);
        }

        public const string COILPRO_LAYER = "Coil Pro";

        #region Serialisable Properties Getter Setters

        [Key("newton")]
        [ExposedProperty("Newton")]
        public ComponentReference<NewtonComponent> newton { get; set; } = new ComponentReference<NewtonComponent>();

        public NewtonComponent GetMainTargetNewton()
        {
            TryGetMainTargetEntityComponent(out NewtonComponent newton);
            return newton;
        }

        // Smart suit pro params
        [Key("smartsuitpro")]
        [ExposedProperty("Paired Smartsuit Pro", setter: "SetPariedSmartsuitPro")]
        [Obsolete]
        public ComponentReference<SmartsuitProComponent> pairedSmartsuitPro { get; set; } = new ComponentReference<SmartsuitProComponent>();

        /// <summary>
        /// This method is kept for backwardscompatibility and is used for applying legacy messages to pairedSmartsuitPro
        /// </summary>
        [Obsolete("This method is kept for backwardscompatibility and is used for applying legacy messages to pairedSmartsuitPro")]
        public void SetPariedSmartsuitPro(SmartsuitProComponent component, Guid guid)
        {
            // An empty guid clears the body link, a known guid with no resolved component stores
            // only the id, and anything else links the component. Only pairedBodyCapture is
            // written, never pairedSmartsuitPro.
            if (guid == Guid.Empty)
            {
                pairedBodyCapture.component = null;
            }
            else if (component == null)
            {
                pairedBodyCapture.External_UpdateId(guid);

            }
            else
            {
                pairedBodyCapture.component = component;
            }
        }


        [Key("smartsuitproLiveaction")]
        [ExposedProperty("Live Smartsuit Pro action", setter: "SetLiveSmartsuitProAction")]
        [Obsolete]
        public LiveActionReference<SmartsuitProLiveAction> liveSmartsuitproAction { get; set; } = new LiveActionReference<SmartsuitProLiveAction>();

        // Smart glove params
        [Key("smartgloveleft")]
        [ExposedProperty("Paired Left Smartglove")]
        public ComponentReference<SmartglovesComponent> pairedSmartgloveLeft { get; set; } = new ComponentReference<SmartglovesComponent>();


        [Key("smartgloveleftLiveaction")]
        [ExposedProperty("Live Left Smartglove Action")]
        public LiveActionReference<SmartgloveLiveAction> liveSmartgloveLeftAction { get; set; } = new LiveActionReference<SmartgloveLiveAction>();

        [Key("smartgloveright")]
        [ExposedProperty("Paired Right Smartglove")]
        public ComponentReference<SmartglovesComponent> pairedSmartgloveRight { get; set; } = new ComponentReference<SmartglovesComponent>();


        [Key("smartgloverightLiveaction")]
        [ExposedProperty("Live Right Smartglove Action")]
        public LiveActionReference<SmartgloveLiveAction> liveSmartgloveRightAction { get; set; } = new LiveActionReference<SmartgloveLiveAction>();

        // Face capture params
        [Key("faceinput")]
        [ExposedProperty("Paired Face Input")]
        public ComponentReference<FaceCaptureComponent> pairedFaceCapture { get; set; } = new ComponentReference<FaceCaptureComponent>();

        [Key("faceinputAction")]
        [ExposedProperty("Live Face Input Action")]
        public LiveActionReference<FaceCaptureLiveAction> liveFaceCaptureAction { get; set; } = new LiveActionReference<FaceCaptureLiveAction>();

        [Key("bodyinput")]
        [ExposedProperty("Paired Body Input")]
        public ComponentReference<BaseLiveInputComponent> pairedBodyCapture { get; set; } = new ComponentReference<BaseLiveInputComponent>();

        [Key("bodyinputAction")]
        [ExposedProperty("Body Input Action")]
        public LiveActionReference<BaseLiveAction> liveBodyCaptureAction { get; set; } = new LiveActionReference<BaseLiveAction>();

        [Key("coilProInput")]
        [ExposedProperty("Paired CoilPro Input")]
        public ComponentReference<CoilProComponent> PairedCoilPro { get; private set; } = new ComponentReference<CoilProComponent>();

        [Key("coilProInputAction")]
        [ExposedProperty("CoilPro Input Action")]
        public LiveActionReference<CoilProLiveAction> LiveCoilProAction { get; private set; } = new LiveActionReference<CoilProLiveAction>();

        [IgnoreMember]
        public bool IsInBackgroundMode { get; private set; }

        public void SetLiveSmartsuitProAction(SmartsuitProLiveAction action, Guid guid)
        {
            // Obsolete setter that writes to liveBodyCaptureAction: an empty guid clears the
            // action, and a guid without an action stores only the id for later resolution.
            if (guid == Guid.Empty)
            {
                //This is a bold decision. We assume that by setting the actionID to empty guid, we want to remove the action.
                liveBodyCaptureAction.SetAction(null);
            }
            else if (action == null)
            {
                liveBodyCaptureAction.SetActionID(guid);

            }
            else
            {
                liveBodyCaptureAction.SetAction(action);
            }
        }

        public void SetInBackgroundState(bool enabled)
        {

            // Repeated calls with the same state are ignored, so the live actions are only told
            // about actual changes.
            if (IsInBackgroundMode == enabled) return;
            Logger.Information($"[{this.name}] Setting background state to: {enabled}");
            IsInBackgroundMode = enabled;
            // Only body and glove actions are switched; face and Coil Pro actions keep their own
            // state.
            liveBodyCaptureAction.action?.SetInBackgroundState(enabled);
            liveSmartgloveLeftAction.action?.SetInBackgroundState(enabled);
            liveSmartgloveRightAction.action?.SetInBackgroundState(enabled);
        }

        public bool IsLiveActionPaired(BaseLiveAction liveAction)
        {
            // A null action never counts as paired, even when a slot is empty.
            return
                liveAction != null &&
                (liveBodyCaptureAction.action == liveAction ||
                    liveSmartgloveLeftAction.action == liveAction ||
                    liveSmartgloveRightAction.action == liveAction ||
                    liveFaceCaptureAction.action == liveAction);
        }

        /// <summary>
        /// Check if any live actions are consider as paired in this actor clip
        /// Paired here only count to "loaded" actions, with data receivers being created and being connected to devices
        /// </summary>
        /// <returns></returns>
        public bool HasAnyPairedLiveAction()
        {
            return
                liveBodyCaptureAction.action != null ||
                liveSmartgloveLeftAction.action != null ||
                liveSmartgloveRightAction.action != null ||
                liveFaceCaptureAction.action != null;
        }

        /// <summary>
        /// This check for existence of all Live layers and check whether all the Live actions are actually live and connected to respective sources.
        /// Will return false if there are at least one Live layer without a valid and live Action
        /// </summary>
        /// <returns></returns>
        public bool AreAllPairedLiveActionsLive()
        {
            // With nothing paired the result is false, not vacuously true.
            if (!HasAnyPairedLiveAction()) return false;

            // Check bodyCapture first
            if (liveBodyCaptureAction.action?.IsDataReceiverLive() == false) return false;

            // Then check both smartgloves
            if (liveSmartgloveLeftAction.action?.IsDataReceiverLive() == false) return false;
            if (liveSmartgloveRightAction.action?.IsDataReceiverLive() == false) return false;

            // Then face capture
            if (liveFaceCaptureAction.action?.IsDataReceiverLive() == false) return false;

            // all the paired patching are live...
            return true;
        }

        // Length of layering tell us whether, this actor have any live action with a valid data receiver at a given instant in time.
        // Use this for periodic checks if you need to regularly check this information.
        // Use "HasAnyPairedLiveAction" or "AreAllPairedLiveActionsLive" methods for explicit verifications that are not done on periodic checks.
        public bool HasDiagnosticDeviceLayers() => HasBodyLayer() || HasLeftHandLayer() || HasRightHandLayer();
        /// <summary>
        /// More than one layer means at least one device layer exists besides the root layer.
        /// </summary>
        public bool HasAnyLiveDeviceLayers() => layers.Count > 1;
        #endregion

        #region Layer's getter and setters
        public BaseLayer AddRootLayerIfNotExist(List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {
            // A root layer is added when the stack is empty, or when the body action's layer
            // already sits at index 0. That case includes a null body action matching a layer with
            // a null action.
            return layers.Count == 0 || layers.FindIndex(e => e.action == liveBodyCaptureAction.action) == 0 ?
                AddRootLayer(bundledCommands, undoBundledCommands) : GetRootLayer();
        }

        private BaseLayer AddRootLayer(List<object> bundledCommands, List<object> undoBundledCommands)
        {
            return ActorClipExtensions.AddRootLayer(this, bundledCommands, undoBundledCommands);
        }

        /// <summary>
        /// Index 0 is treated as the root layer; an empty stack returns null.
        /// </summary>
        public BaseLayer GetRootLayer() => layers.Count > 0 ? layers[0] : null;

        public TimeAction GetRootAction() => layers.Count > 0 ? layers[0].action as TimeAction : null;

        public BaseLayer GetBodyLayer() => layers.Find(e => e.action == liveBodyCaptureAction.action);

        public BaseLayer GetLeftHandLayer() => layers.Find(e => e.action == liveSmartgloveLeftAction.action);

        public BaseLayer GetRightHandLayer() => layers.Find(e => e.action == liveSmartgloveRightAction.action);

        public BaseLayer GetFaceLayer() => layers.Find(e => e.action == liveFaceCaptureAction.action);


        public bool HasBodyLayer() => GetBodyLayer() != null;
        public bool HasRightHandLayer() => GetRightHandLayer() != null;
        public bool HasLeftHandLayer() => GetLeftHandLayer() != null;
        public bool HasFaceLayer() => GetFaceLayer() != null;
        public bool HasCoilProLayer() => GetCoilProLayer() != null;

        public TimeAction GetActionForPoseCorrection()
        {
            return liveBodyCaptureAction.action;
        }
        #endregion

        #region Root transform keying
        /// <summary>
        /// This method is used to key the root transform of the clip based on the position of its main target.
        /// </summary>
        /// <param name="autoCreate">automatically enable keying when the root curve has enabled no keys.</param>
        public void KeyRootTransform(List<object> creationBundledCommands,
            List<object> editBundledCommands,
            List<object> undoCreationBundledCommands,
            List<object> undoEditBundledCommands,
            bool autoCreate = true)
        {
            // Without a resolvable main target nothing is keyed.
            if (!TryGetMainTargetEntity(out Entity mainTarget)) return;

            var transform = mainTarget.transform;
            KeyRootTransform(transform.position,
                creationBundledCommands,
                editBundledCommands,
                undoCreationBundledCommands,
                undoEditBundledCommands,
                autoCreate);
        }

        public void KeyRootTransform(Vector3 worldPosition,
            List<object> creationBundledCommands,
            List<object> editBundledCommands,
            List<object> undoCreationBundledCommands,
            List<object> undoEditBundledCommands,
            bool autoCreate = true)
        {
            ActorClipExtensions.KeyRootTransform(this, worldPosition,
            creationBundledCommands,
            editBundledCommands,
            undoCreationBundledCommands,
            undoEditBundledCommands,
            autoCreate);
        }
        /// <summary>
        /// Removes a key at the frame 0 of the root transform
        /// </summary>
        public void UnKeyRootTransform(List<object> bundledCommands, List<object> undoBundledCommands)
        {
            ActorClipExtensions.UnKeyRootTransform(this, bundledCommands, undoBundledCommands);
        }
        #endregion

        /// <summary>
        /// Migrates the obsolete smartsuit pair into the body slot, but only when both component
        /// and action resolve. Otherwise the body slot loads from its own saved data.
        /// </summary>
        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);
            newton.Deserialize(world);
#pragma warning disable CS0618 // Type or member is obsolete

            pairedSmartsuitPro.Deserialize(world);
            liveSmartsuitproAction.Deserialize(world as IWorld.WorldBase);

            if (pairedSmartsuitPro.component != null && liveSmartsuitproAction.action != null)
            {
                pairedBodyCapture.component = pairedSmartsuitPro.component;
                // The obsolete fields are cleared after the move, so the migration runs only once.
                pairedSmartsuitPro.component = null;
                liveBodyCaptureAction.SetAction(liveSmartsuitproAction.action);
                liveSmartsuitproAction.SetAction(null);

            }
            else
            {
                pairedBodyCapture.Deserialize(world);
                liveBodyCaptureAction.Deserialize(world as IWorld.WorldBase);
            }
#pragma warning restore CS0618 // Type or member is obsolete

            pairedSmartgloveLeft.Deserialize(world);
            liveSmartgloveLeftAction.Deserialize(world as IWorld.WorldBase);

            pairedSmartgloveRight.Deserialize(world);
            liveSmartgloveRightAction.Deserialize(world as IWorld.WorldBase);

            // Coil Pro references are not loaded here; they are resolved in ResolveDependencies.
            pairedFaceCapture?.Deserialize(world);
            liveFaceCaptureAction?.Deserialize(world as IWorld.WorldBase);
        }

        /// <summary>
        /// A live clip plays without an end; scenes from older versions could store one in its play
        /// range. Such a range is zeroed and true returned. No recorded clip is split off, so
        /// clip is always null.
        /// </summary>
        [Obsolete]
        public bool BackwardsCompatibility_IfEndOfTimelineSet(IWorldOfEntities world, out AnimationClip clip)
        {
            clip = null;
            if (playRange.end == TimeLong.zero) return false;
            playRange.SetZero();
            return true;
        }

        /// <summary>
        /// Reads the first key of the main target's UseSnapSpacing curve on the body action.
        /// Returns false when there is no body action, no such curve, no keys, or a non-FloatCurve.
        /// </summary>
        public bool TryGetIsSnapSpaceActive(out bool isActive)
        {
            string focusedTargetKey = "*MainTarget*";
            string curvePath = "!.LocomotionComponent.UseSnapSpacing";

            if (liveBodyCaptureAction.action != null && liveBodyCaptureAction.action.TryGetFCurve(focusedTargetKey, curvePath, out IAnimationCurve fCurve))
            {
                if (fCurve.keyCount > 0 && fCurve is FloatCurve floatCurve)
                {
                    isActive = floatCurve.GetKeyBoolValue(0);
                    return true;
                }
            }
            isActive = false;
            return false;
        }

        public override void ResolveDependencies(IWorldOfEntities world)
        {
            base.ResolveDependencies(world);

            // The newton is resolved first, and a failure is only logged, so the device references
            // below still resolve.
            newton?.Deserialize(world);
            if (newton == null || !newton.IsValid)
            {
                _logger.Error($"A {nameof(LiveActorClip)} has no newton target after ResolveDependencies. This should not be allowed to happen.");
            }
            #pragma warning disable CS0618
            pairedSmartsuitPro.Deserialize(world);
            // A hard cast: a world that is not a WorldBase throws here, whereas Deserialize passes
            // null through 'as'.
            liveSmartsuitproAction.Deserialize((IWorld.WorldBase)world);

            pairedBodyCapture.Deserialize(world);
            liveBodyCaptureAction.Deserialize((IWorld.WorldBase)world);

            pairedSmartgloveLeft.Deserialize(world);
            liveSmartgloveLeftAction.Deserialize((IWorld.WorldBase)world);

            pairedSmartgloveRight.Deserialize(world);
            liveSmartgloveRightAction.Deserialize((IWorld.WorldBase)world);

            pairedFaceCapture.Deserialize(world);
            liveFaceCaptureAction.Deserialize((IWorld.WorldBase)world);

            PairedCoilPro.Deserialize(world);
            LiveCoilProAction.Deserialize((IWorld.WorldBase)world);
            #pragma warning restore CS0618
        }

        /// <summary>
        /// Same lookup as TryGetIsSnapSpaceActive but reads SnapSpacing as a float; the default is
        /// 0 when it can't be read.
        /// </summary>
        public bool TryGetSnapSpaceValue(out float snapSpaceValue)
        {
            string focusedTargetKey = "*MainTarget*";
            string curvePath = "!.LocomotionComponent.SnapSpacing";

            if (liveBodyCaptureAction.action != null && liveBodyCaptureAction.action.TryGetFCurve(focusedTargetKey, curvePath, out IAnimationCurve fCurve))
            {
                if (fCurve.keyCount > 0 && fCurve is FloatCurve floatCurve)
                {
                    snapSpaceValue = floatCurve.GetKeyValue(0);
                    return true;
                }
            }
            snapSpaceValue = 0;
            return false;
        }

        /// <summary>
        /// Snap spacing is only allowed with a SmartsuitProComponent reporting IsSmartsuitPro2; any
        /// other body input returns false.
        /// </summary>
        public bool IsSnapspacingAllowed()
        {

            if (pairedBodyCapture != null && pairedBodyCapture.component is SmartsuitProComponent comp)
            {
                return comp.IsSmartsuitPro2;
            }

            return false;
        }

        /// <summary>
        /// Use this method to enforce certain Actor Clips to not apply any animation output to their targets during Playback.
        /// This method is called during server and clients modifications thus ensuring itself to control playback of this actor.
        /// </summary>
        /// <param name="time"></param>
        public void PlaybackAnimationPass(TimeLong time)
        {
            // Playback output is skipped while the actor calibrates or its profile is being
            // edited, so those modes are not overwritten.
            var newton = this.newton.component;
            if (newton?.isCalibrationInProgress == true || newton?.actorProfileComponent?.IsEditProfileMode == true)
            {
                return;
            }
            base.PlaybackAnimationPass(time);
        }

        /// <summary>
        /// Set up properties about the body live input to show for the actor clip, including the component and the live action.
        /// </summary>
        /// <param name="liveInputComponent">The component of the setup body capture. Can be suit, or body LiveInputComponent</param>
        /// <param name="bodyCaptureLiveAction">The body capture Live action</param>
        /// <param name="bundledCommands">list of command to bundle</param>
        public void SetBodyCaptureReferences(BaseLiveInputComponent liveInputComponent, BaseLiveAction bodyCaptureLiveAction, List<object> bundledCommands)
        {
            pairedBodyCapture.component = liveInputComponent;
            liveBodyCaptureAction.SetAction(bodyCaptureLiveAction);

            // Commands are appended as path/value-array pairs: property path, then the guid
            // strings. A null component or action throws on .guid.
            bundledCommands?.AddRange(new object[] {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedBodyCapture)) ,
                new string[]{ liveInputComponent.guid.ToString() },
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(liveBodyCaptureAction)),
                new string[]{ bodyCaptureLiveAction.guid.ToString() }
            });
        }

        /// <summary>
        /// Set up properties about the smartgloves and their live input to show for the actor clip, including smartgloves live inputs and the live action.
        /// </summary>
        /// <param name="smartglovesComponent">The smartglove component. Can be left or right</param>
        /// <param name="smartgloveLiveAction">the smartglove live action</param>
        /// <param name="bundledCommands">List of command to bundle</param>
        public void SetSmartglovesReferences(SmartglovesComponent smartglovesComponent, SmartgloveLiveAction smartgloveLiveAction, List<object> bundledCommands)
        {
            // The component's IsRight decides the slot; anything not right goes to the left slot.
            if (smartglovesComponent.IsRight)
            {
                pairedSmartgloveRight.component = smartglovesComponent;
                liveSmartgloveRightAction.SetAction(smartgloveLiveAction);
                bundledCommands?.AddRange(new object[]
                {
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedSmartgloveRight)),
                    new string[]{ smartglovesComponent.guid.ToString() },
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(liveSmartgloveRightAction)),
                    new string[]{ smartgloveLiveAction.guid.ToString() }
                });
            }
            else
            {
                pairedSmartgloveLeft.component = smartglovesComponent;
                liveSmartgloveLeftAction.SetAction(smartgloveLiveAction);
                bundledCommands?.AddRange(new object[]
                {
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedSmartgloveLeft)),
                    new string[]{ smartglovesComponent.guid.ToString() },
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(liveSmartgloveLeftAction)),
                    new string[]{ smartgloveLiveAction.guid.ToString() }
                });
            }
        }

        /// <summary>
        /// Set up properties about the face capture and their live input to show for the actor clip, including face capture live inputs and the live action.
        /// </summary>
        /// <param name="faceCaptureComponent">The face capture component</param>
        /// <param name="faceCaptureLiveAction">the face capture live action</param>
        /// <param name="bundledCommands">List of command to bundle</param>
        public void SetFaceCaptureReferences(FaceCaptureComponent faceCaptureComponent, FaceCaptureLiveAction faceCaptureLiveAction, List<object> bundledCommands)
        {
            pairedFaceCapture.component = faceCaptureComponent;
            liveFaceCaptureAction.SetAction(faceCaptureLiveAction);
            bundledCommands?.AddRange(new object[] {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedFaceCapture)),
                new string[]{ faceCaptureComponent.guid.ToString() },
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(liveFaceCaptureAction)),
                new string[]{ faceCaptureLiveAction.guid.ToString() }
            });
        }

        /// <summary>
        /// Use this when adding a body layer to the stack. This will return the proper index of where to insert the layer.
        /// </summary>
        /// <returns>The index where to insert the layer</returns>
        public int CalculateBodyLayerOrder()
        {
            // The body layer always goes right after the root layer.
            int layerOrder = 1;

            return layerOrder;
        }

        /// <summary>
        /// Use this when adding a smartglove layer to the stack. This will return the proper index of where to insert the layer.
        /// </summary>
        /// <returns>The index where to insert the layer</returns>
        public int CalculateSmartgloveLayerOrder(SmartglovesComponent smartglovesComponent)
        {
            // Example: root plus a body layer, with a left glove paired, gives 1 + 1 + 1 = 3 for
            // the right glove and 2 for the left.
            int layerOrder = 1;

            layerOrder += (liveBodyCaptureAction.action != null ? 1 : 0);

            // Only the right glove moves past a paired left glove, which keeps the left glove
            // first.
            layerOrder += (smartglovesComponent.IsRight && liveSmartgloveLeftAction.action != null ? 1 : 0);

            return layerOrder;
        }

        public int CalculateCoilProLayerOrder()
        {
            // Coil Pro sits after the root, body and both gloves. Example: all three paired gives
            // index 4.
            int layerOrder = 1;

            layerOrder += (liveBodyCaptureAction.action != null ? 1 : 0);

            layerOrder += (liveSmartgloveLeftAction.action != null ? 1 : 0);

            layerOrder += (liveSmartgloveRightAction.action != null ? 1 : 0);

            return layerOrder;
        }

        /// <summary>
        /// Use this when adding a face capture to the stack. This will return the proper index of where to insert the layer.
        /// </summary>
        /// <returns>The index where to insert the layer</returns>
        public int CalculateFaceCaptureLayerOrder()
        {
            // Face comes last among the devices. Example: body, both gloves and Coil Pro gives 1 +
            // 4 = 5.
            int layerOrder = 1;

            layerOrder += (liveBodyCaptureAction.action != null ? 1 : 0);

            layerOrder += (liveSmartgloveLeftAction.action != null ? 1 : 0);

            layerOrder += (liveSmartgloveRightAction.action != null ? 1 : 0);

            layerOrder += (LiveCoilProAction.action != null ? 1 : 0);

            return layerOrder;
        }

        public BaseLayer GetCoilProLayer()
        {
            foreach (var layer in layers)
            {
                // The Coil Pro layer is recognised by its constraint type, not by a stored
                // reference; layers without an action are skipped.
                if (layer.action?.GetFirstConstraintByType<SmartglovesCoilProConstraint>() != null)
                {
                    return layer;
                }
            }

            return null;
        }


        public void SetCoilProReferences(CoilProComponent emfComponent, CoilProLiveAction coilProLiveAction, List<object> bundledCommands)
        {
            PairedCoilPro.component = emfComponent;
            LiveCoilProAction.SetAction(coilProLiveAction);
            // Unlike the other setters, nulls are allowed here and give null guid strings, so this
            // can also clear the link.
            bundledCommands?.AddRange(new object[]
            {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(PairedCoilPro)),
                new string[]{ emfComponent?.guid.ToString() },
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(LiveCoilProAction)),
                new string[]{ coilProLiveAction?.guid.ToString() }
            });
        }

        /// <summary>
        /// Adds a Coil Pro layer to this clip when both paired smartgloves support it
        /// </summary>
        /// <param name="bundledCommands">bundle replay commands</param>
        public void CreateCoilProLayer(List<object> bundledCommands)
        {
            // Runs only when both paired gloves support Coil Pro and no Coil Pro layer exists yet,
            // so repeated calls add at most one layer.
            if (pairedSmartgloveLeft.component is SmartglovesComponent pairedLeftGlove && pairedSmartgloveRight.component is SmartglovesComponent pairedRightGlove && pairedLeftGlove.IsCoilProAvailable() && pairedRightGlove.IsCoilProAvailable() && !HasCoilProLayer())
            {
                _logger?.Information("Adding layer: Coil Pro !");
                var coilProComponent = PairedCoilPro.component;
                var coilProLiveAction = LiveCoilProAction.action;
                // Without both the component and the live action, the method logs and returns
                // without adding a layer.
                if (coilProComponent == null || coilProLiveAction == null)
                {
                    _logger.Error("CoilProliveAction event missing! are you in sandbox?");
                    return;
                }

                AnimatableComponent coilProAnimatableComponent = coilProComponent.entity.GetComponent<AnimatableComponent>();
                // The gloves' animatable components are looked up on parents, while Coil Pro's
                // comes from its own entity.
                AnimatableComponent leftGloveAnimatableComponent = pairedLeftGlove.entity.GetComponentInParent<AnimatableComponent>();
                AnimatableComponent rightGloveAnimatableComponent = pairedRightGlove.entity.GetComponentInParent<AnimatableComponent>();


                var layerCoilPro = new LiveTimeActionReferenceLayer();

                layerCoilPro.reference.SetAction(coilProLiveAction);

                layerCoilPro.mainTarget.component = newton.component.animatableComponent;

                AnimatableReference refLeftGloveAnimatableComponent = layerCoilPro.GetAnimatableTarget("*LeftGlove*");
                AnimatableReference refRightGloveAnimatableComponent = layerCoilPro.GetAnimatableTarget("*RightGlove*");

                AnimatableReference refCoilProAnimatableComponent = layerCoilPro.GetAnimatableTarget(coilProComponent.animatableKey);

                // All three targets must resolve before any are bound, otherwise the layer would
                // be half set up.
                if (refLeftGloveAnimatableComponent == null || refRightGloveAnimatableComponent == null || refCoilProAnimatableComponent == null)
                {
                    throw new NullReferenceException("Coil pro animatable references are not setted up properly");
                }

                refLeftGloveAnimatableComponent.SetTarget(leftGloveAnimatableComponent);
                refRightGloveAnimatableComponent.SetTarget(rightGloveAnimatableComponent);

                refCoilProAnimatableComponent.SetTarget(coilProAnimatableComponent);


                var world = (World)coilProComponent.entity.world;
                // The insert happens under the playback lock so playback never sees the stack
                // mid-change.
                lock (world.playbacklock)
                {
                    int layerOrder = CalculateCoilProLayerOrder();
                    // Clamped to Count so a stack with missing expected layers still gets a valid
                    // insert index.
                    layerOrder = Math.Min(layerOrder, layers.Count);

                    InsertLayer(layerOrder, layerCoilPro, bundledCommands);
                }
            }
        }

        public void RemoveCoilProLayer(List<object> bundledCommands)
        {
            foreach (var layer in layers)
            {
                // As in GetCoilProLayer, layers without an action are skipped. Only the first
                // match is removed, then the loop stops right after Remove, before the enumeration
                // continues over the changed list.
                if (layer.action?.GetFirstConstraintByType<SmartglovesCoilProConstraint>() != null)
                {
                    _logger?.Information("Contains Coil Pro Layer, Removing..");
                    Remove(layer, bundledCommands);
                    return;
                }
            }

        }
    }
}
