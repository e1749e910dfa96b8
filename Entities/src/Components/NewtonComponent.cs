using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Components.Locomotion;
using Entities.Components.Physics;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.Extensions;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence;
using IWorld = Entities.Persistence.IWorld;
using Entities.Physics;
using Entities.Pipeline.Passes;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Synchronization;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;
using Color = EntityTypes.Color;
using EntityTypes.CommandApiTypes;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;

namespace Entities.Components
{
    /// <summary>
    /// Serialized members are the component references and maps marked with Key. Calibration state,
    /// debug toggles and caches are runtime only.
    /// </summary>
    [MessagePack.MessagePackObject]
    public class NewtonComponent : DependableEntityComponent, IDeserializerHandler, ICenterOfMassSource,
        IChangeComponentID, IVisibilityStateHandler, ISynchronizedMemberPathSegment, IGizmoPassHandler
    {
        public const string SOFT_IK_SETTINGS_VALUE = "FeatureFlags.UseLocomotionSoftIK";
        public const string MULTI_SENSOR_SETTINGS_VALUE = "FeatureFlags.UseLocomotionMultiSensor";

        /// <summary>
        /// Indicates if Actor still needs to be calibrated.
        /// </summary>
        [MessagePack.IgnoreMember] private bool _needsCalibration = true;

        /// <summary>
        /// The transforms required for calibration.
        /// Currently not serialized, as it's only relevant while in player mode.
        /// </summary>
        [MessagePack.IgnoreMember]
        private readonly Dictionary<HumanBodyBone, Transform> _calibrationBoneTransforms =
            new Dictionary<HumanBodyBone, Transform>();

        /// <summary>
        /// Miscellaneous gizmo draw actions to add.
        /// </summary>
        [MessagePack.IgnoreMember] private List<(Action, long, float)> _gizmoActions { get; set; } = new();
        [MessagePack.IgnoreMember] private object _gizmoLock = new object();
        
        [MessagePack.IgnoreMember] private bool _doResetToStraightPose = false;

        [MessagePack.Key("boneMeshColliders")]
        internal ComponentDictionary<HumanBodyBone, ComponentReference<MeshColliderComponent>> boneMeshColliders { get; set; } = new ();

        [MessagePack.Key("humanoidComponentReference")]
        public ComponentReference<HumanoidComponent> humanoidComponentReference { get; private set; } = new();

        [MessagePack.Key("actorprofileReference")]
        public ComponentReference<ActorProfileComponent> actorProfileComponentReference { get; private set; } = new();

        [MessagePack.IgnoreMember] private HumanoidPoseProcessor _humanoidPoseProcessor = null;

        [MessagePack.Key("animatableComponentReference")]
        public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } = new();

        [MessagePack.Key("ghostComponentReference")]
        public ComponentReference<GhostComponent> ghostComponentReference { get; private set; } = new();

        [MessagePack.Key("imuTransformMap")]
        internal ComponentDictionary<SmartsuitMCUSensorType, ComponentReference<PositionRotationOffsetComponent>>
            imuTransformMap { get; set; } = new();

        [MessagePack.Key("bonylandmarkMap")]
        internal ComponentDictionary<string, ComponentReference<PositionOffsetComponent>> bonyLandmarkMap { get; set; } =
            new();
        
        [MessagePack.Key("meshComponentReference")]
        public ComponentReference<MeshBaseComponent> meshComponentReference { get; private set; } = new();

        [MessagePack.Key("faceMeshComponentReference")]
        public ComponentReference<MeshBaseComponent> faceMeshComponentReference { get; private set; } = new();
        
        [MessagePack.Key("facelessMeshComponentReference")]
        public ComponentReference<MeshBaseComponent> facelessMeshComponentReference { get; private set; } = new();
        
        [MessagePack.Key("centerOfMassSource")] 
        internal ICenterOfMassSourceComponentReference<BodyCenterOfMassComponent> centerOfMassSource { get; private set; } =
            new();

        [MessagePack.Key("footGaitAnalyzerComponentReference")]
        public readonly ComponentReference<BipedGaitContainerComponent> footGaitAnalyzerComponentReference =
            new();

        [MessagePack.Key("locomotion2ComponentReference")]
        public readonly ComponentReference<LocomotionComponent> locomotionComponentReference =
            new();

        #region Exposed properties for DevCodex menu

        [MessagePack.IgnoreMember]
        [ExposedProperty("Smartsuit Arm Distortion")]
        public bool smartsuitProArmDistortion = true;

        [MessagePack.IgnoreMember]
        [ExposedProperty("Interference DEBUG")]
        public bool interferenceDebug = false;

        [MessagePack.IgnoreMember]
        [ExposedProperty("Sensor DEBUG")] 
        public DrawDebugSensorsSettings SensorDebugSettings { get; } = new();

        [MessagePack.IgnoreMember]
        [ExposedProperty("Show Actor DEBUG")] 
        public bool ActorDebug = false;
        [MessagePack.IgnoreMember]
        [ExposedProperty("Show Smartgloves DEBUG")]
        public bool smartglovesDebug = false;

        [MessagePack.IgnoreMember]
        [ExposedProperty("Show foot locks DEBUG")]
        public bool footLocksDebug = false;

        [MessagePack.IgnoreMember]
        [ExposedProperty("Show center of mass DEBUG")]
        public bool centerOfMassDebug = false;

        [MessagePack.IgnoreMember]
        [ExposedProperty("Show bounding box DEBUG")]
        public bool DrawCharacterBounds = false;

        [MessagePack.IgnoreMember]
        [ExposedProperty("Show Calibration DEBUG")]
        public bool calibrationInfoDebug = false;

        [MessagePack.IgnoreMember]
        [ExposedProperty("Show Skeleton")] 
        public bool ShowSkeleton = false;

        [MessagePack.IgnoreMember]
        [ExposedProperty("Show Hi Pose")] 
        public bool ShowHiPose = false;
        
        [MessagePack.IgnoreMember]
        [ExposedProperty("Show Coil Pro DEBUG")]
        public bool ShowCoilProDebug = false;

        #endregion

        public enum CalibrationPose
        {
            StraightPose,
            TPose,
            ForwardExtended,
            ClapElbowsBend,
            LeftStep20,
            RightStep20
        }
        
        #region Newton Calibration

        /// <summary>
        /// Returns true if the Newton can be calibrated and still needs calibration.
        /// </summary>
        /// <returns></returns>
        public bool NeedsCalibration()
        {
            // Both conditions must hold: the actor must be calibratable, and it must not have been
            // calibrated since the flag was last set.
            return IsCalibratable(out _) && _needsCalibration;
        }

        /// <summary>
        /// Triggers a need for calibration.
        /// </summary>
        public void SetNewtonNeedsCalibration()
        {
            _needsCalibration = true;
        }

        #region Check if the paired sensorhub device are calibratible

        /// <summary>
        /// Checks if the Pawn as any sensor inputs avaiable.
        /// </summary>
        /// <param name="notAllowedReason"></param>
        /// <returns></returns>
        public bool IsCalibratable(out string notAllowedReason)
        {
            // Counts devices even if they are disconnected, so a disconnected pairing still passes
            // here. IsCalibrationAllowed rejects it afterwards.
            notAllowedReason = null;

            // Must be linked to at least one live input
            // ,, but also should not be an unpaired preview 
            if (IsUnpairedLiveInputGhost())
            {
                notAllowedReason = $"Actor <b>{entity.name}</b> is an unpaired live input ghost.";
            }
            else if (!IsPairedToAnySensorHubDevice(ignoreDisconnected: false))
            {
                notAllowedReason = $"Actor <b>{entity.name}</b> is not paired to any input devices.";
            }

            // A null or whitespace reason is what means calibratable.
            return string.IsNullOrWhiteSpace(notAllowedReason);
        }

        /// <summary>
        /// A check to see if this newton is Coil Pro enabled, and if it is, is it safe to calibrate with (As in non-erroneous).
        /// </summary>
        /// <param name="notAllowedReason"></param>
        /// <param name="calibrationState"></param>
        /// <param name="rangeThresholdModifier"></param>
        /// <param name="minResidualQuality"></param>
        /// <returns></returns>
        public bool IsCoilProCalibrationAllowed(out string notAllowedReason,
            out CoilCalibrationState calibrationState, float rangeThresholdModifier = 1f,
            CoilResidualQuality minResidualQuality = CoilResidualQuality.MEDIUM)
        {
            calibrationState = CoilCalibrationState.OK;

            if (!IsCalibrationAllowed(out notAllowedReason)) return false;

            // If Pawn not connected to a Coil Pro we're automatically okay
            if (!CoilProHelper.IsCoilProConnected(this, out _))
            {
                calibrationState = CoilCalibrationState.NO_COIL_CONNECTED;
            }
            else if (!IsCoilResidualOfMinQuality(minResidualQuality))
            {
                calibrationState = CoilCalibrationState.RESIDUAL_TOO_HIGH;
            }
            else if (!IsCoilInRange(out var tooClose, out var tooFarAway, rangeThresholdModifier))
            {
                if (tooClose)
                    calibrationState = CoilCalibrationState.TOO_CLOSE;
                else if (tooFarAway)
                    calibrationState = CoilCalibrationState.TOO_FAR_AWAY;
                else
                    throw new InvalidOperationException(
                        $"Actor {entity.name} is not within range of Coil Pro, but but is neither too close or too far away");
            }
            else if (IsCoilEmfSaturated())
            {
                calibrationState = CoilCalibrationState.SATURATED_EMF_SENSOR;
            }
            else if (!IsCoilEmfFlipDecided())
            {
                calibrationState = CoilCalibrationState.UNDECIDED_EMF_FLIP;
            }

            // The reason is always overwritten with the description of the final state, even for
            // OK. Only OK returns true, so NO_COIL_CONNECTED also makes this return false.
            notAllowedReason = $"<b>{entity.name}</b>: {calibrationState.GetDescription()}";
            return calibrationState == CoilCalibrationState.OK;
        }

        /// <summary>
        /// Get the character retargeted from this Actor, if any.
        /// </summary>
        /// <param name="character"></param>
        /// <returns></returns>
        private bool TryGetRetargetedCharacter(out AnimatableComponent character)
        {
            var retargetedSkinSource = entity.GetComponent<RetargetedSkinSourceComponent>();
            character = retargetedSkinSource != null && retargetedSkinSource.target.IsValid
                ? retargetedSkinSource.target.component
                : null;
            return character != null;
        }

        /// <summary>
        /// Get a bool if the <see cref="NewtonComponent"/> is allowed to be calibrated.
        /// </summary>
        /// <param name="notAllowedReason"></param>
        /// <returns></returns>
        public bool IsCalibrationAllowed(out string notAllowedReason)
        {
            if (!IsCalibratable(out notAllowedReason)) return false;

            // Check for disconnected sensor hubs
            if (IsPairedToDisconnectedSensorHubDevices())
            {
                notAllowedReason =
                    $"Actor <b>{entity.name}</b> is paired to a disconnected input device - please unpair or reconnect.";
            }
            else if (!IsVisible && (!TryGetRetargetedCharacter(out var linkedAnimatableComponent) ||
                                    !linkedAnimatableComponent.IsVisible))
            {
                // linkedAnimatableComponent is null when there is no valid retargeted character,
                // and that picks the shorter message.
                notAllowedReason = linkedAnimatableComponent == null
                    ? $"Actor <b>{entity.name}</b> needs to be Visible to calibrate."
                    : $"Actor <b>{entity.name}</b> or Character {linkedAnimatableComponent.entity.name} needs to be Visible to calibrate.";
            }

            return string.IsNullOrWhiteSpace(notAllowedReason);
        }
        #endregion

        /// <summary>
        /// Calibrate the NewtonComponent.
        /// </summary>
        /// <param name="calibrationInput">Provide custom settings for calibration, or setting to null will use settings saved in the <see cref="Entities.Persistence.IWorld"/></param>
        public List<object> Calibrate(CommandAPICalibrationInput calibrationInput = null)
        {
            var bundledCommands = new List<object>();
            var undoBundledCommands = new List<object>();

            // A missing input is replaced with defaults. The caller's input object is changed
            // here, because its pose is overwritten unless a custom pose is requested.
            if (calibrationInput == null) calibrationInput = new CommandAPICalibrationInput();
            if (!calibrationInput.useCustomPose)
            {
                calibrationInput.pose = BalancedNewtonPose.TPose;
            }

            // The whole pose, measure and key sequence runs under the playback lock, so playback
            // cannot move bones in between steps.
            lock (((World)entity.world).playbacklock)
            {
                // Entering the calibration state first poses and places the actor, and every
                // measurement below depends on that.
                SetCalibrationState(true, calibrationInput);

                // Get paired inputdevices first
                bool skipSuitForGlovesCalibration = false;
                var hasPairedBodyCapture =
                    TryGetPairedBodyCapture(out var pairedBodyCapture, ignoreDisconnected: true, smartsuitOnly: true);
                // The suit path needs a live Smartsuit Pro. Other body capture devices are ignored
                // here.
                var needsSuitForTrackingBodyCalibration = !calibrationInput.skipSuit && hasPairedBodyCapture;

                var hasSmartglovePairedLeft =
                    TryGetPairedSmartgloveLeft(out var pairedSmartgloveLeft, ignoreDisconnected: true);
                var smartgloveDeviceLeft = pairedSmartgloveLeft?.device;
                var hasSmartglovePairedRight =
                    TryGetPairedSmartgloveRight(out var pairedSmartgloveRight, ignoreDisconnected: true);
                var smartgloveDeviceRight = pairedSmartgloveRight?.device;
                var needsGlovesCalibration = !calibrationInput.skipGloves &&
                                             (hasSmartglovePairedLeft || hasSmartglovePairedRight);

                var hasPairedCoilPro =
                    TryGetPairedCoilPro(out var pairedCoilPro, ignoreDisconnected: true);
                var hasLiveActorClip = TryGetLiveActorClip(out var liveActorClip);

                float wristSpace = 0; // If using Coil Pro to calibrate, based on wrist distance
                var coilProDevice = pairedCoilPro?.device;
                var characterTransform = entity.root.transform;

                // With root alignment, the root is reset one unit back along -Z with identity
                // rotation and scale before measuring.
                if (hasPairedCoilPro && calibrationInput.DoRootAlignmentToCoilSpace)
                {
                    characterTransform.localPosition = -Vector3.UnitZ;
                    characterTransform.localRotation = Quaternion.Identity;
                    characterTransform.localScale = Vector3.One;
                }
                
                // If we have a paired Coil Pro, we need to figure out palm distance before we can calibrate the gloves
                if (hasPairedCoilPro)
                {
                    // Coil-based calibration requires both gloves to be live. Having one glove
                    // throws before any state is changed.
                    if (!hasSmartglovePairedLeft || !hasSmartglovePairedRight)
                        throw new InvalidOperationException(
                            $"Expected two paired Smartgloves to perform Coil-based calibrations. Has left glove: {hasSmartglovePairedLeft}, has right glove {hasSmartglovePairedRight}");

                    SetForwardDirection(calibrationInput, coilProDevice, smartgloveDeviceLeft, smartgloveDeviceRight);


                    // measure hand position before calibration
                    if (needsSuitForTrackingBodyCalibration)
                    {
                        SmartGlovesNewtonRelations.GetHandPosition(smartgloveDeviceLeft,
                            out var leftHandPosition,
                            out Quaternion leftHandRotation, out var leftElbowPosition);
                        SmartGlovesNewtonRelations.GetHandPosition(smartgloveDeviceRight,
                            out var rightHandPosition, out Quaternion rightHandRotation,
                            out var rightElbowPosition);

                        // The wrist distance is in world units, meters as the log shows: 0.45 logs
                        // as 45cm. It is measured only when the suit is also calibrated, and it is
                        // passed on to posing.
                        wristSpace = Vector3.Distance(leftHandPosition, rightHandPosition);
                        skipSuitForGlovesCalibration = false;
                        _logger.Information("Wrist distance measured to {Distance}cm.", $"{wristSpace * 100:N0}");
                    }
                }

                if (needsSuitForTrackingBodyCalibration)
                {
                    CalibrateSmartsuit(pairedBodyCapture, bundledCommands, calibrationInput, wristSpace);
                    // Only calibrate new suit forward direction if Coil Pro isn't enabled, Coil Pro is more accurate and will set the forward itself
                    skipSuitForGlovesCalibration = !hasPairedCoilPro;
                }

                // Use new suit to update Glove Forward Direction to fix position issues
                if (needsGlovesCalibration)
                {
                    if (hasSmartglovePairedLeft)
                        CalibrateSmartglove(smartgloveDeviceLeft, bundledCommands, skipSuitForGlovesCalibration,
                            smartgloveDeviceRight);
                    if (hasSmartglovePairedRight)
                        CalibrateSmartglove(smartgloveDeviceRight, bundledCommands,
                            skipSuitForGlovesCalibration,
                            smartgloveDeviceLeft);
                }

                // Calibratie Coil Pro
                if (hasPairedCoilPro)
                {
                    CalibrateCoilPro(bundledCommands, undoBundledCommands, calibrationInput, coilProDevice,
                        smartgloveDeviceLeft, smartgloveDeviceRight);

                    // Update the Suit forward direction
                    // With toggle, we move the hip root to coil pro space
                    if (calibrationInput.DoRootAlignmentToCoilSpace)
                    {
                        AlignRootToCoilSpace(coilProDevice, smartgloveDeviceLeft, smartgloveDeviceRight);
                    }
                    // Otherwise, only align the live locomotion to the calibrated position
                    else if (needsSuitForTrackingBodyCalibration)
                    {
                        AlignLocomotionToCalibratedPosition(pairedBodyCapture.liveAction as SmartsuitProLiveAction,
                            coilProDevice,
                            smartgloveDeviceLeft, smartgloveDeviceRight);
                    }

                    // Make sure constraint is ON after Coil Pro calibration!
                    pairedCoilPro.liveAction.GetFirstConstraintByType<SmartglovesCoilProConstraint>()?.SetIsActive(true);
                }

                if (needsGlovesCalibration)
                {
                    if (hasSmartglovePairedLeft && pairedSmartgloveLeft.liveAction is SmartgloveLiveAction sgLL)
                    {
                        _logger.Information("Adding calibration keys for left Smartglove.");
                        sgLL.AddCalibrationKeys(sgLL, pairedSmartgloveLeft.device, bundledCommands);
                    }

                    if (hasSmartglovePairedRight && pairedSmartgloveRight.liveAction is SmartgloveLiveAction sgLR)
                    {
                        _logger.Information("Adding calibration keys for right Smartglove.");
                        sgLR.AddCalibrationKeys(sgLR, pairedSmartgloveRight.device, bundledCommands);
                    }
                }

                // A live actor clip is assumed to exist here because calibration requires a paired
                // live input. Without one, this line throws.
                var timeAction = liveActorClip!
                    .GetRootAction(); // assert: we have a time action as root because we know we have a paired live input

                // Add constraint keys however
                timeAction.ClearAndKeyProperty(entity.root.transform, "*MainTarget*", "localPosition",
                    bundledCommands, undoBundledCommands);
                timeAction.ClearAndKeyProperty(entity.root.transform, "*MainTarget*", "localRotation",
                    bundledCommands, undoBundledCommands);

                if (needsSuitForTrackingBodyCalibration && pairedBodyCapture.liveAction is SmartsuitProLiveAction smartsuitLiveAction)
                {
                    _logger.Information("Add calibration keys for Smartsuit Pro.");
                    smartsuitLiveAction.AddCalibrationKeys(smartsuitLiveAction, bundledCommands);
                }
            }

            // The flag clears only when the locked section finishes without throwing.
            _needsCalibration = false;
            // When AutoClearCalibrationState is false, the caller must end the calibration state
            // itself.
            if (calibrationInput.AutoClearCalibrationState) SetCalibrationState(false);

            return bundledCommands;
        }

        /// <summary>
        /// Aligns the poses in their respectible 3D space.
        /// </summary>
        /// <param name="bundledCommands"></param>
        /// <param name="undoBundledCommands"></param>
        /// <param name="calibrationInput"></param>
        /// <param name="coil"></param>
        /// <param name="sgLeft"></param>
        /// <param name="sgRight"></param>
        /// <exception cref="NullReferenceException"></exception>
        internal void CalibrateCoilPro(List<object> bundledCommands, List<object> undoBundledCommands,
            CommandAPICalibrationInput calibrationInput, CoilProComponent coil, SmartglovesComponent sgLeft,
            SmartglovesComponent sgRight)
        {
            // Skipping both Y and XZ is treated the same as skipping the coil entirely.
            if (calibrationInput.skipCoil || (calibrationInput.skipCoil_Y && calibrationInput.skipCoil_XZ))
                return; // set skipCoil to true if we want to completely  skip the operation

            _logger.Information("[CalibrateCoilPro] Starting Coil Pro calibration");
            if (sgLeft == null || sgRight == null)
                throw new NullReferenceException(
                    "Needs both a Smartglove Left and Smartglove Right to calibrate Coil Pro.");

            var clip = ((World)entity.world).GetLiveActorClip(this);

            // Use Coil Pro's layer with the base curve storage
            BaseLayer coilproLayer = clip.GetCoilProLayer() ??
                                     throw new InvalidOperationException(
                                         $"Coil Pro layer not found in {typeof(LiveActorClip)}");

            // The flip is read once at the start, and every later mirror in this method depends on
            // it.
            var hasEmfFlippedOutside = coil.IsUpsideDown();
            // use relative position hand orientation + torso to find center of coilpro since it stays still.

            // Skip confirmation, we know local body capture action exists
            BalancedNewton.SetPose(this, calibrationInput.pose);
            
            // clear out the pose for the newtonComponent perspective. 
            if (clip.GetBodyLayer() is BaseTimeActionLayer bla)
            {
                // Playing constraints at time zero applies the constraint result to the posed body
                // before the hand bones are read.
                bla.PlayConstraints(EntityTypes.TimeLong.zero, bla.animatables.ToArray());
            }
            
            // finds hand location. 
            SmartGlovesNewtonRelations.GetHandPosition(sgLeft, out var leftHandPosition,
                out Quaternion leftHandRotation, out var leftElbowPosition);
            SmartGlovesNewtonRelations.GetHandPosition(sgRight, out var rightHandPosition, out Quaternion rightHandRotation,
                out var rightElbowPosition);
            
            
            // Given the handPosition and hip Position we define a relationship that estimates the rotation of the hip and shoulders together.

            // handshoulder being the offset between the hand and shoulder
            var handShoulderLeft = humanoidComponent.lefthand.entity.transform.position;
            var handShoulderRight = humanoidComponent.righthand.entity.transform.position;
            
            // updating the hand position with how people wear their caps
            if (hasEmfFlippedOutside)
            {
                leftHandPosition.Y = -leftHandPosition.Y;
                rightHandPosition.Y = -rightHandPosition.Y;
            }

            // This is the average, over both hands, of the humanoid hand bone position minus the
            // measured glove position. For example, bones at (0.4,1.4,0) and (-0.4,1.4,0) with
            // gloves at (0.3,1.0,1) and (-0.3,1.0,1) give (0,0.4,-1).
            var handShoulderNeg = (handShoulderLeft + handShoulderRight - (leftHandPosition + rightHandPosition)) * 0.5f;
            
            // direction the body is facing which is the cross product of both normals for upvector of the player.
            var forward = leftHandRotation.MultiplyWithVector(Vector3.UnitZ) + rightHandRotation.MultiplyWithVector(-Vector3.UnitZ);

            // The vertical part is dropped before normalizing, so the facing is horizontal and
            // LookRotation gets a level forward vector.
            forward.Y = 0;
            forward = Vector3.Normalize(forward);

            // Adds a fixed 90 degree yaw between the look rotation and the calibrated relation.
            var preForward = NumericsExtension.Euler(0f, 90f, 0f);
            // This quaternion (x=0, y=1, z=0, w=0) is a 180 degree turn about Y. It is applied
            // only when the EMF sensors are flipped.
            var polarityOffset = new Quaternion(0, 1, 0, 0);

            // The up vector follows the EMF flip, so the coil relation is built upside down when
            // the caps are worn flipped.
            var mimUp = new Vector3(0,hasEmfFlippedOutside ? -1 : 1,0) ;
            var calibratedRelativeForwardRelation = (Quaternion.Inverse(QuaternionExtensions.LookRotation(forward, mimUp)) * preForward);
            
                
            if(hasEmfFlippedOutside){
                calibratedRelativeForwardRelation =  polarityOffset * calibratedRelativeForwardRelation ;
            }
            
            // The coil relation may carry the polarity offset. The hip relation below always uses
            // world up and never does.
            var calibratedRelativeForwardRelationCoil = calibratedRelativeForwardRelation;

            var calibratedRelativeForwardRelationHip =
                (Quaternion.Inverse(QuaternionExtensions.LookRotation(forward, Vector3.UnitY)) * preForward);
            
            // Compute the relative coilpro position after we estimated it's range direction for fixing alignment issues
            var estimatedCoilPro =
                calibratedRelativeForwardRelationHip.MultiplyWithVector(
                    handShoulderNeg);

            if (hasEmfFlippedOutside)
            {
                // Z is mirrored after rotating to match the flipped EMF space, in the same way Y
                // was mirrored on the glove positions above.
                estimatedCoilPro.Z = -estimatedCoilPro.Z;
            }
            // estimatedCoilPro is the position of the chest in respect to the center of the coil
            
            // from this, take the center point of a Coil pro to get a new position
            estimatedCoilPro -= coil.GetOrientedCenter();


            if (calibrationInput.skipCoil_XZ && calibrationInput.skipCoil_Y)
            {
                _logger.Information("[CalibrateCoilPro] skip coil calibration from the input");
            }
            else
            {
                // skipCoil_Y keeps the coil at its height above the floor and solves only X, Z and
                // rotation.
                if (calibrationInput.skipCoil_Y)
                {
                    _logger.Information(
                        "[CalibrateCoilPro] position XZ with {useCustomHeight}:{customHeight}",
                        coil.UseCustomHeight, coil.GetHeightFromFloor());
                    estimatedCoilPro.Y = coil.GetHeightFromFloor();
                    coil.SetPositionRotation(estimatedCoilPro, calibratedRelativeForwardRelationCoil);
                }
                else if (calibrationInput.skipCoil_XZ)
                {
                    _logger.Information(
                        "[CalibrateCoilPro] position Y with {useCustomHeight}:{customHeight}",
                        coil.UseCustomHeight, coil.GetHeightFromFloor());
                    estimatedCoilPro.X = coil.GetWorldPosition().X;
                    estimatedCoilPro.Z = coil.GetWorldPosition().Z;
                    coil.SetPosition(estimatedCoilPro);
                }
                else
                {
                    _logger.Information("[CalibrateCoilPro] position coil so Actor is center in world pointing forward");
                    coil.SetPositionRotation(estimatedCoilPro, calibratedRelativeForwardRelation);
                }

                // Adding keys for our newly calibrated bound curve
                if (coilproLayer.action is not TimeAction timeAction)
                    throw new InvalidOperationException(
                        $"Bad or missing TimeAction in coil pro layer. Keys not set.");
                
                // Set the Calibrated Height value
                coil.SetCalibratedHeight(estimatedCoilPro.Y);

                timeAction.ClearAndKeyProperty(coil.CalibratedHeight, coil, coil.animatableKey, "CalibratedHeight", bundledCommands,
                    undoBundledCommands);

                timeAction.ClearAndKeyProperty(coil.entity.transform.localPosition, coil.entity.transform, coil.animatableKey, "localPosition",
                    bundledCommands, undoBundledCommands);
                timeAction.ClearAndKeyProperty(coil.entity.transform.localRotation, coil.entity.transform, coil.animatableKey, "localRotation",
                    bundledCommands, undoBundledCommands);
            }
        }

        /// <summary>
        /// Align the pose in their respectible 3D space.
        /// </summary>
        /// <param name="pairedSSP"></param>
        /// <param name="bundledCommands"></param>
        /// <param name="calibrationInput"></param>
        /// <param name="wristSpace"></param>
        /// <exception cref="InvalidOperationException"></exception>
        private void CalibrateSmartsuit(IWorld.PairedSensorhubDevice<BaseLiveInputComponent> pairedSSP,
            List<object> bundledCommands, CommandAPICalibrationInput calibrationInput, float wristSpace = 0)
        {
            // Only a Smartsuit Pro live action with a solver root carrying a SmartsuitProComponent
            // can be calibrated. Anything else throws.
            if (pairedSSP.liveAction is not SmartsuitProLiveAction smartsuitProLiveAction)
                throw new InvalidOperationException(
                    $"{nameof(pairedSSP)} does not have a live action of type {typeof(SmartsuitProLiveAction)}"
                );

            if (smartsuitProLiveAction.solverSSPRootEntity == null ||
                !smartsuitProLiveAction.solverSSPRootEntity.TryGetComponent<SmartsuitProComponent>(out var ssp))
                throw new InvalidOperationException(
                    $"{nameof(smartsuitProLiveAction)} does not have a {nameof(SmartsuitProLiveAction.solverSSPRootEntity)} or component of type {typeof(SmartsuitProComponent)}"
                );

            _logger.Information("Calibrating : " + pairedSSP.device.entity.name);

            // The IMU forward direction is estimated before posing, so the live action's
            // calibration uses it.
            ssp.EstimateIMUForwardDirection();

            #region Step 4: Set Calibrated Pose

            NewtonComponent liveNewton = smartsuitProLiveAction.liveNewtonReference.component;
            if (this == liveNewton)
                _logger.Warning(
                    "NewtonComponent.CalibrateSmartsuit: LiveNewton is redundant - function exist within.");

            // The bone transforms are rebuilt on the live Newton, which can be a different actor
            // from this one, before it is posed.
            liveNewton.UpdateCalibrationBoneTransforms();
            BalancedNewton.SetPose(liveNewton, calibrationInput.pose, wristSpace);

            ApplyCalibrationTransforms(liveNewton);

            // Copy to and from profile
            if (actorProfileComponent != null)
            {
                actorProfileComponent.ApplyProfileToSkeleton();
                actorProfileComponent.CopyLengthsToNewton(liveNewton);
            }

            Vector3 p = Vector3.Zero;
            smartsuitProLiveAction.Calibrate(bundledCommands, calibrationInput);
            // Locomotion restarts at the local origin with no rotation offset.
            liveNewton.locomotionComponent.OnAfterCalibration(p, 0);
            

            #endregion
        }

        /// <summary>
        /// Run calibration for the semi-precise Smartglove component.
        /// </summary>
        /// <param name="pairedGlove"></param>
        /// <param name="bundledCommands"></param>
        /// <param name="IncludingSmartsuit"></param>
        /// <param name="otherGlove"></param>
        private void CalibrateSmartglove(SmartglovesComponent pairedGlove, List<object> bundledCommands,
            bool IncludingSmartsuit, SmartglovesComponent otherGlove)
        {
            // Glove failures are logged and swallowed, so the other glove and the rest of the
            // calibration still run.
            try
            {
                _logger.Information("Calibrating : " + pairedGlove.entity.name);

                SmartGlovesNewtonRelations.ResetDefaultCalibrationValues(pairedGlove);
                SmartGlovesNewtonRelations.CalibrateStraightHand(pairedGlove, this, IncludingSmartsuit);

                // We pretty much need the eigenValues, accelValues and gyroValues from our newton pose to make accurate rotation estimations
                // before being able to calibrate the forward direction
                SmartGlovesNewtonRelations.CalibrateForwardDirection(pairedGlove);
            }
            catch (Exception e)
            {
                _logger.Error(e, " Exception caught in CalibrateSmartglove.");
            }
        }

        #region Newton Live Alignment

        /// <summary>
        /// Align Locomotion entity to Live Coil Pro space, if the paired Coil Pro is live.
        /// </summary>
        /// <param name="smartsuitProLiveAction"></param>
        /// <param name="coil"></param>
        /// <param name="sgLeft"></param>
        /// <param name="sgRight"></param>
        private void AlignLocomotionToCalibratedPosition(SmartsuitProLiveAction smartsuitProLiveAction,
            CoilProComponent coil, SmartglovesComponent sgLeft, SmartglovesComponent sgRight)
        {
            _logger.Information("Align live locomotion to a new calibrated position");

            // Get location of hands in a supported format for the live CoilProSmartgloveConstraint
            SmartglovesCoilProConstraint.HandData[] leftRightHandDataJoined =
                SmartglovesCoilProConstraint.PrepareHandData(humanoidComponent, sgLeft, sgRight);

            // Estimate position from COIL using given supported format
            var emfAccuracy = SmartglovesCoilProConstraint.GetEstimatedTracker(out var p, out var q, this,
                leftRightHandDataJoined,
                coil,
                GetShowNewtonBody(), out _, true, false, false, false);

            // Failed to find, no trust in estimate
            if (emfAccuracy == 0f)
            {
                _logger.Warning("Failed to retrieve position from Paired Smartgloves");
                return;
            }

            var hip = humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).root
                .transform;

            var localOffset = hip.InverseTransformPoint(p);
            // Only the horizontal offset from the hip is applied, so height stays as it is.
            localOffset.Y = 0; // only care about the horisontal 

            var localRotation = hip.InverseTransformRotation(q);
            // The yaw of the estimate relative to the hip is negated before being handed to
            // locomotion.
            float relativeRotation = -localRotation.ToEuler().Y;

            var newton = smartsuitProLiveAction.GetLiveNewton();
            newton.locomotionComponent.OnAfterCalibration(localOffset, relativeRotation);
        }

        private void AlignRootToCoilSpace(CoilProComponent coil, SmartglovesComponent sgLeft,
            SmartglovesComponent sgRight)
        {
            _logger.Information("Align entity root to coil space");
            SmartGlovesNewtonRelations.GetGroundPositionForNewton(this, new[] {sgLeft, sgRight}, coil, out Vector3 p, out Vector3 eu);

            entity.transform.position = p;
            // The root is yawed to face eu with world up kept vertical.
            entity.transform.rotation = QuaternionExtensions.LookRotation(eu, Vector3.UnitY);
        }
        #endregion

        #region Set Calibration State

        /// <summary>
        /// Change the calibration state for the <see cref="NewtonComponent"/>.
        /// </summary>
        [MessagePack.IgnoreMember] public bool isCalibrationInProgress { get; private set;}

        /// <summary>
        /// Change the calibration state for the <see cref="NewtonComponent"/>.
        /// </summary>
        /// <param name="isCalibrating"></param>
        /// <param name="pose"></param>
        public void SetCalibrationState(bool isCalibrating, BalancedNewtonPose pose = BalancedNewtonPose.TPose)
        {
            // Clearing the state only resets the flag. The pose and position are left as they are.
            isCalibrationInProgress = isCalibrating;
            
            if (isCalibrating)
            {
                // Capture the pose in the 'live' state
                BalancedNewton.SetPose(this, pose);
                ApplyCalibrationPose();
                
                // Snap to target root offset
                PlaceAtCalibrationPosition();   
            }
        }

        /// <summary>
        /// Change the calibration state for the Newton.
        /// </summary>
        /// <param name="isCalibrating"></param>
        /// <param name="calibrationInput"></param>
        public void SetCalibrationState(bool isCalibrating, CommandAPICalibrationInput calibrationInput) =>
            SetCalibrationState(isCalibrating, GetCalibrationPose(calibrationInput));

        [MessagePack.IgnoreMember] private Transform _calibrationRootTarget;

        /// <summary>
        /// Put the Newton components into a position where it can calibrate in the correct position.
        /// </summary>
        /// <param name="auto">If yes, dynamically calculates the preferred area in the world to calibrate. If no, spawns at 0,0,0</param>
        public void SetCalibrationPosition(bool auto = true)
        {
            SetCalibrationPosition(auto ? GetCalibrationPosition() : Vector3.Zero);
        }

        public void SetCalibrationPosition(Vector3 position)
        {
            SetCalibrationPosition(position, Quaternion.Identity);
        }

        public void SetCalibrationPosition(Vector3 position, Quaternion rotation)
        {
            // The target is created lazily and then reused. Scale is forced to one.
            _calibrationRootTarget ??= new Transform();
            _calibrationRootTarget.SetWorldPosition(position);
            _calibrationRootTarget.SetWorldRotation(rotation);
            _calibrationRootTarget.SetLossyScale(Vector3.One);
        }

        /// <summary>
        /// Instantly places the Newton components position to calibration space as defined by <see cref="SetCalibrationPosition(Vector3, Quaternion)"/>. 
        /// </summary>
        internal void PlaceAtCalibrationPosition()
        {
            // Nothing moves until a calibration position has been set.
            if (_calibrationRootTarget != null)
            {
                entity.transform.SetWorldPosition(_calibrationRootTarget.position);
                entity.transform.SetWorldRotation(_calibrationRootTarget.rotation);
            }
        }
        
        

        /// <summary>
        /// Calculates a calibration position.
        /// </summary>
        /// <returns></returns>
        private Vector3 GetCalibrationPosition()
        {
            GetLiveNewtonIndex(out int index, out int count);
            return new Vector3(
                (index - (count - 1) * 0.5f),
                0,
                -2);
        }

        private BalancedNewtonPose GetCalibrationPose(CommandAPICalibrationInput calibrationInput)
        {
            // Gloves without a usable suit, whether skipped or not paired, calibrate in
            // ClapElbowsBend. Everything else uses T-pose.
            if (IsPairedToSmartgloves(ignoreDisconnected: true) &&
                (calibrationInput.skipSuit || !IsPairedToSmartsuitPro(ignoreDisconnected: true)))
                return BalancedNewtonPose.ClapElbowsBend;
            return BalancedNewtonPose.TPose;
        }

        #endregion


        /// <summary>
        /// Rebuilds the calibration bone transforms from the humanoid bones and its reference pose,
        /// including the parent relations between the bones.
        /// Returns false if there is no humanoid or reference pose.
        /// </summary>
        public bool UpdateCalibrationBoneTransforms()
        {
            if (humanoidComponent == null || humanoidComponent.referencePose == null) return false;

            // Every call rebuilds the map from scratch, so bones that were removed do not linger.
            _calibrationBoneTransforms.Clear();
            Dictionary<TransformComponent, HumanBodyBone> reused = new();
            // this first initializes all the values in the bone transforms
            foreach (var keyValuePair in humanoidComponent.entitybones)
            {
                TransformComponent tc = keyValuePair.Value.entity?.transform;
                if(tc == null) continue;
                // This maps each bone transform back to its bone so parents can be resolved. Two
                // bones sharing one transform would make Add throw.
                reused.Add(tc, keyValuePair.Key);
                var bt = new Transform() {bodyPart = (int) keyValuePair.Key};
                bt.SetLocalPosition(tc.localPosition);
                bt.SetRotation(humanoidComponent.referencePose.GetRotation(keyValuePair.Key), true);
                bt.SetLossyScale(tc.lossyScale);
                _calibrationBoneTransforms.Add(keyValuePair.Key, bt);
            }
            // this loop initializes the parent relations between transformations.
            foreach (var keyValuePair in humanoidComponent.entitybones)
            {
                TransformComponent tc = keyValuePair.Value.entity?.transform;
                if(tc == null) continue;
                var bt = _calibrationBoneTransforms[keyValuePair.Key];
                // A parent link is made only when the transform's parent is itself a humanoid
                // bone. Other parents leave the link unset.
                if (tc.parent != null && reused.ContainsKey(tc.parent))
                {
                    var parentBone = reused[tc.parent];
                    bt.parent = _calibrationBoneTransforms[parentBone];
                }

                // Every bone's root is the hips, so Hips must be among the bones.
                bt.root = _calibrationBoneTransforms[HumanBodyBone.Hips];
            }

            // This loop sets the transforms the calibrated poses. 
            SyncAllCalibrationTransforms();
            return true;
        }

        /// <summary>
        /// This is a operation that can be invoked after compuation of the pose and copying from the profile.
        /// Applies the calibration rotations to the bones and the calibration position to the hips.
        /// </summary>
        public void ApplyCalibrationPose()
        {
            if (!(humanoidComponent != null && humanoidComponent.entitybones.Count > 0) ||
                _calibrationBoneTransforms.Count == 0) return;
            // Hips must exist and have a parent transform.
            var hipsEntity = humanoidComponent.entitybones[HumanBodyBone.Hips].entity.transform;
            var parent = hipsEntity.parent;
            var origin = parent.rotation;
            // The parent is temporarily set to identity, so the world rotations below equal the
            // calibration rotations. It is restored at the end.
            parent.rotation = Quaternion.Identity;
            // Internal updates are frozen while many bones change, and they resume once the hips
            // position is set.
            hipsEntity.FreezeInternalUpdate();
            foreach (var keyValuePair in humanoidComponent.entitybones)
            {
                TransformComponent tc = keyValuePair.Value.entity?.transform;
                if(tc == null) continue;
                var bt = _calibrationBoneTransforms[keyValuePair.Key];
                tc.rotation = bt.rotation;
            }

            Vector3 localPosition = _calibrationBoneTransforms[HumanBodyBone.Hips].localPosition;

            if (actorProfileComponent != null)
                localPosition.Y = actorProfileComponent.LegLength();

            hipsEntity.localPosition = localPosition;
            hipsEntity.UnFreezeInternalUpdate();
            parent.rotation = origin;
        }

        /// <summary>
        /// Returns an intermediary component that syncs calibration poses.
        /// Default is an empty transform.
        /// </summary>
        /// <param name="b">The body part to fetch calibration information about</param>
        /// <returns></returns>
        public EntityTypes.Transform GetCalibrationPoseTransform(EntityTypes.Animation.HumanBodyBone b)
        {
            // The transforms are built lazily on first access. An unknown bone returns a fresh
            // default transform.
            if (_calibrationBoneTransforms.Count == 0)
            {
                UpdateCalibrationBoneTransforms();
            }

            return _calibrationBoneTransforms.ContainsKey(b) ? _calibrationBoneTransforms[b] : new Transform();
        }


        /// <summary>
        /// <para>Syncs all calibration transformations after manipulating them</para>
        /// Does nothing if the calibration pose transforms has not been made yet.
        /// Always returns true.
        /// </summary>
        public bool SyncAllCalibrationTransforms()
        {
            foreach (var keyValuePair in _calibrationBoneTransforms)
            {
                keyValuePair.Value.SyncAll();
            }

            return true;
        }

        /// <summary>
        /// Uses the captured corrective pose constraints to calibrate their pose.
        /// </summary>
        public void CalibrateCorrectivePose(CalibrationPose pose, List<object> bundlecommands)
        {
            var liveAC = ((World)entity.world).GetLiveActorClip(this);
            if (liveAC != null && liveAC.liveBodyCaptureAction.action is SmartsuitProLiveAction ssp &&
                liveAC.GetFirstLayerUsingAction(ssp) is { } liveActionLayer)
            {
                SmartsuitProNewtonRelations.CalibrateCorrectivePose(this, liveActionLayer, pose,
                    bundlecommands);
            }
            else
            {
                _logger.Warning(pose + " not performed, Newton is not paired with live Device.");
            }
        }

        /// <summary>
        /// Clears the keys set for the corrective poses.
        /// </summary>
        /// <param name="bundlecommands"></param>
        public void ClearCorrectivePoses(List<object> bundlecommands)
        {
            var liveAC = ((World)entity.world).GetLiveActorClip(this);
            if (liveAC != null && liveAC.liveBodyCaptureAction.action is SmartsuitProLiveAction ssp &&
                liveAC.GetFirstLayerUsingAction(ssp) is { } liveActionLayer)
            {
                SmartsuitProNewtonRelations.ClearCorrectivePoses(this, liveActionLayer, bundlecommands);
            }
        }

        /// <summary>
        /// Change the active state of the <see cref="PoseCorrectionConstraint"/>.
        /// </summary>
        /// <param name="active"></param>
        /// <param name="bundlecommands"></param>
        public void SetActiveCorrectivePoses(bool active, List<object> bundlecommands)
        {
            if (((World)entity.world).TryGetActiveClipForMainTarget(animatableComponent, out var iClip) &&
                iClip is IActorClip ac)
            {
                // Check for a PoseCorrectionConstraint
                if (ac.GetActionForPoseCorrection() is { } timeAction)
                {
                    foreach (var c in timeAction.baseConstraints.GetConstraintsByType<PoseCorrectionConstraint>())
                    {
                        c.isConstraintActive = active;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the quaternion-value of the <see cref="CalibrationPose"/> for the <see cref="SmartsuitMCUSensorType"/>.
        /// </summary>
        /// <param name="pose"></param>
        /// <param name="type"></param>
        [Obsolete]
        internal Quaternion GetPose(CalibrationPose pose, SmartsuitMCUSensorType type)
        {
            // Arms need to be aligned in T-pose to be used in self-intersection estimations
            // We do this in a clean EG-down, NED space with identity rotations
            if (type == SmartsuitMCUSensorType.LeftUpperArm || type == SmartsuitMCUSensorType.RightUpperArm)
            {
                // Arms in T-pose
                if (pose == CalibrationPose.TPose)
                {
                    if (type == SmartsuitMCUSensorType.LeftUpperArm)
                    {
                        return NumericsExtension.Euler(90f, 0, -90f);
                    }

                    return NumericsExtension.Euler(90f, 180, -90f);
                }
                // Extended forward
                else if (pose == CalibrationPose.ForwardExtended)
                {
                    if (type == SmartsuitMCUSensorType.LeftUpperArm)
                    {
                        return NumericsExtension.Euler(0f, 90, -90f);
                    }

                    return NumericsExtension.Euler(0f, -90, 90f);
                }
            }

            if (pose == CalibrationPose.LeftStep20 || pose == CalibrationPose.RightStep20)
            {
                // Calculate stepping position
                var leftLegEntity = humanoidComponent.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform;
                // Only the left lower leg length is measured, and it is used for both the left and
                // the right step.
                float parentToChild = Vector3.Distance(leftLegEntity.position, leftLegEntity.parent.position);

                float stepHeightSuggestion = 0.2f;
                // Clamping to between 0 and 2L keeps the acos argument in -1..1. For L = 0.05 the
                // step becomes 0.1, acos(1) = 0, and the sweep is 180.
                stepHeightSuggestion = Mathf.Clamp(stepHeightSuggestion, 0, parentToChild * 2);
                // The step height is the chord drop of a knee bend with equal segment lengths L.
                // For L = 0.4 and a step of 0.2, acos((0.2-0.4)/0.4) = 120 degrees, so the sweep
                // is 60 degrees.
                float legSweep = 180 - ((float) System.Math.Acos((stepHeightSuggestion - parentToChild) /
                                                                 parentToChild)).ToDegrees();
                if (type == SmartsuitMCUSensorType.LeftUpperLeg && pose == CalibrationPose.LeftStep20)
                {
                    return NumericsExtension.Euler(-legSweep, 0f, 0f) * NumericsExtension.Euler(0f, 90f, 0f);
                }
                else if (type == SmartsuitMCUSensorType.RightUpperLeg && pose == CalibrationPose.RightStep20)
                {
                    return NumericsExtension.Euler(-legSweep, 0f, 0f) * NumericsExtension.Euler(0f, -90f, 0f);
                }
            }

            var tr = GetCalibrationPoseTransform(SmartsuitProNewtonRelations.SensorToBoneTypes[type]);
            return tr.rotation;
        }

        internal bool TryGetPose(CalibrationPose pose, HumanBodyBone humanBone, out Quaternion quaternion)
        {
            if (humanBone == HumanBodyBone.LeftUpperArm || humanBone == HumanBodyBone.RightUpperArm)
            {
                // Arms in T-pose
                if (pose == CalibrationPose.TPose)
                {
                    if (humanBone == HumanBodyBone.LeftUpperArm)
                    {
                        quaternion = NumericsExtension.Euler(90f, 0, -90f);
                    }
                    else
                        quaternion = NumericsExtension.Euler(90f, 180, -90f);

                    return true;
                }

                // Extended forward
                if (pose == CalibrationPose.ForwardExtended)
                {
                    if (humanBone == HumanBodyBone.LeftUpperArm)
                    {
                        quaternion = NumericsExtension.Euler(0f, 90, -90f);
                    }
                    else
                        quaternion = NumericsExtension.Euler(0f, -90, 90f);

                    return true;
                }
                
                if (pose == CalibrationPose.StraightPose)
                {
                    // StraightPose reads the built calibration transforms. The upper arm entry
                    // must exist, which it does only after UpdateCalibrationBoneTransforms has
                    // run.
                    quaternion = _calibrationBoneTransforms[humanBone].rotation;
                    return true;
                }
            }

            if (pose == CalibrationPose.LeftStep20 || pose == CalibrationPose.RightStep20)
            {
                // Calculate stepping position
                var leftLegEntity = humanoidComponent.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform;
                float parentToChild = Vector3.Distance(leftLegEntity.position, leftLegEntity.parent.position);

                float stepHeightSuggestion = 0.2f;
                stepHeightSuggestion = Mathf.Clamp(stepHeightSuggestion, 0, parentToChild * 2);
                // Same leg sweep as in GetPose: L = 0.4 with a 0.2 step gives a 60 degree sweep.
                float legSweep = 180 - ((float) System.Math.Acos((stepHeightSuggestion - parentToChild) /
                                                                 parentToChild)).ToDegrees();
                if (humanBone == HumanBodyBone.LeftUpperLeg && pose == CalibrationPose.LeftStep20)
                {
                    quaternion = NumericsExtension.Euler(-legSweep, 0f, 0f) * NumericsExtension.Euler(0f, 90f, 0f);
                    return true;
                }

                if (humanBone == HumanBodyBone.RightUpperLeg && pose == CalibrationPose.RightStep20)
                {
                    quaternion = NumericsExtension.Euler(-legSweep, 0f, 0f) * NumericsExtension.Euler(0f, -90f, 0f);
                    return true;
                }
            }

            // Any bone and pose pair not handled above gets identity and returns false, so the
            // caller must fall back to something else.
            quaternion = Quaternion.Identity;
            return false;
        }
        #endregion

        /// <summary>
        /// Get a <see cref="KinematicModelComponent"/> or add a new one if it does not exist.
        /// </summary>
        /// <remarks>
        /// If the <see cref="KinematicModelComponent"/> is empty, it will be initialized with the current state of the Newton.
        /// </remarks>
        /// <returns></returns>
        public KinematicModelComponent GetOrAddIfNotExistKinematicModel()
        {
            if (!entity.TryGetComponent<KinematicModelComponent>(out var m))
            {
                m = new KinematicModelComponent(this);
                entity.AddComponent(m);
            }

            // synchronise the model with the newton after calibration
            if (m.IsEmpty)
                m.Initialize(this);
            return m;
        }

        /// <summary>
        /// Schedule a reset to calibration pose.
        /// </summary>
        public void RequestResetToStraightPose()
        {
            _doResetToStraightPose = true;
        }

        public void CheckForResetToStraightPose()
        {
            if (_doResetToStraightPose)
            {
                // Despite the name, the reset applies the T-pose. It runs only when polled after a
                // request, then clears the request.
                BalancedNewton.SetPose(this, BalancedNewtonPose.TPose);
                ApplyCalibrationPose();
                _doResetToStraightPose = false;
            }
        }

        [MessagePack.IgnoreMember]
        public override string FriendlyName => "Newton";

        [MessagePack.IgnoreMember]
        public HumanoidComponent humanoidComponent => humanoidComponentReference.component;

        [MessagePack.IgnoreMember]
        internal HumanoidPoseProcessor PoseProcessor
        {
            get
            {
                // Created on first access. HasPoseProcessor does not create it, so it can be
                // checked without side effects.
                if (_humanoidPoseProcessor == null) _humanoidPoseProcessor = new HumanoidPoseProcessor(humanoidComponent);
                return _humanoidPoseProcessor;
            }
        }

        public bool HasPoseProcessor() => _humanoidPoseProcessor != null;

        [MessagePack.IgnoreMember]
        public ActorProfileComponent actorProfileComponent => actorProfileComponentReference.component;

        [MessagePack.IgnoreMember]
        public AnimatableComponent animatableComponent => animatableComponentReference.component;

        [MessagePack.IgnoreMember]
        public bool IsVisible => animatableComponent.IsVisible;
        
        [MessagePack.IgnoreMember]
        public bool IsHidden => animatableComponent.IsHidden;
        
        [MessagePack.IgnoreMember]
        public GhostComponent ghostComponent => ghostComponentReference.component;

        [MessagePack.IgnoreMember]
        public MeshBaseComponent meshComponent => meshComponentReference.component;

        [MessagePack.IgnoreMember]
        public BipedGaitContainerComponent footGaitAnalyzerComponent =>
            footGaitAnalyzerComponentReference.component;

        [MessagePack.IgnoreMember]
        public LocomotionComponent locomotionComponent => locomotionComponentReference.component;

        /// <summary>
        /// The last Path segment of the Actor, used in <see cref="TotalPath"/>
        /// </summary>
        [MessagePack.IgnoreMember]
        public string PathSegment => guid.ToString();

        /// <summary>
        /// Gets the path to the Actor, built from the entity path and <see cref="PathSegment"/>.
        /// </summary>
        [MessagePack.IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);

        #region Private methods
        
        private void SetForwardDirection(CommandAPICalibrationInput calibrationInput,  CoilProComponent coil, SmartglovesComponent sgLeft, SmartglovesComponent sgRight)
        {
            Vector3 forward = entity.transform.forward;
            SmartGlovesNewtonRelations.CalibrateEMF_ForwardDirection(sgLeft, sgRight, forward, coil);
        }

        private float GetHipsStandingHeight()
        {
            if (actorProfileComponent != null) return actorProfileComponent.LegLength();
            return humanoidComponent.referencePose.HipPosition.Y;
        }

        #endregion

        #region Component overrides

        /// <summary>
        /// Resets the LocomotionComponent of the Actor
        /// </summary>
        /// <param name="resetOffset">The new LocomotionComponent position</param>
        [Syncable("ResetPosition")]
        public void ResetPosition(Vector3 resetOffset)
        {
            var smartsuit = GetPairedBodyCapture()?.liveAction as SmartsuitProLiveAction;

            // Without a Smartsuit the hips are placed directly at standing height. With a suit,
            // the offset goes to the suit's live locomotion instead.
            if (smartsuit == null)
            {
                var hips = humanoidComponent.GetBoneEntity(HumanBodyBone.Hips);
                if (hips != null)
                {
                    locomotionComponent.Reset(resetOffset);
                    // The reset offset is copied, so only its X and Z are kept while the hip
                    // height comes from the profile or the reference pose.
                    resetOffset.Y = GetHipsStandingHeight();
                    hips.transform.localPosition = resetOffset;
                }
            }
            else
                smartsuit.liveNewtonReference.component?.locomotionComponent.OnAfterCalibration(resetOffset, 0);
        }

        public void ApplyCalibrationTransforms(NewtonComponent newton)
        {
            HumanoidComponent human = newton.humanoidComponent;

            // Internal updates on the root are frozen so that bones written one at a time are not
            // recomputed in between.
            entity.root.transform.FreezeInternalUpdate();
            foreach (var boneEntity in human.entitybones)
            {
                if(boneEntity.Value.entity == null)
                    continue;
                
                TransformComponent transform = boneEntity.Value.entity.transform;

                var p = newton.GetCalibrationPoseTransform(boneEntity.Key);
                transform.localPosition = p.localPosition;
                transform.localRotation = p.localRotation;
            }

            entity.root.transform.UnFreezeInternalUpdate();
        }

        public void OnDeserialize()
        {
            base.OnDeserialize();

            if (boneMeshColliders != null)
            {
                foreach (var b in boneMeshColliders.Keys)
                {
                    boneMeshColliders[b]?.Deserialize(entity?.world);
                }
            }

            if (imuTransformMap != null)
            {
                foreach (var m in imuTransformMap.Keys)
                {
                    imuTransformMap[m]?.Deserialize(entity?.world);
                    if (!imuTransformMap[m].IsValid)
                    {
                        System.Console.WriteLine("Failed to find " + m.ToString());
                    }
                }
            }

            if (bonyLandmarkMap != null)
            {
                foreach (var m in bonyLandmarkMap.Keys)
                {
                    bonyLandmarkMap[m]?.Deserialize(entity?.world);
                    if (!bonyLandmarkMap[m].IsValid)
                    {
                        System.Console.WriteLine("Failed to find " + m);
                    }
                }
            }

            centerOfMassSource?.Deserialize(entity?.world);

            // Ghosts keep their face setting. Paired actors show the face only when a face capture
            // is paired.
            if (!IsUnpairedLiveInputGhost())
            {
                // Update face capture Visibility if paired
                SetShowNewtonFace(IsPairedToFaceCapture());
            }
        }

        public Vector3 GetCenterOfMass()
        {
            // Internally, BodyCenterOfMassComponent is aware of the updated calibration space
            return centerOfMassSource.component.GetCenterOfMass();
        }

        #endregion
        #region ChangeComponentID

        /// <inheritdoc />
        public void ChangeComponentID(Guid oldId, Guid newId)
        {
            imuTransformMap?.Internal_UpdateId(oldId, newId);
            bonyLandmarkMap?.Internal_UpdateId(oldId, newId);
        }
        #endregion
        #region VisibilityStateChange
        public void OnEntityVisibilityStateChange(EntityVisibilityState newState)
        {
            // The same alpha is applied to the body, face and faceless meshes, and any that are
            // missing are skipped.
            Color.Alpha newAlpha = newState.ToAlpha();
            if (meshComponent != null)
            {
                meshComponent.alpha = newAlpha;
            }

            if (faceMeshComponentReference.component != null)
            {
                faceMeshComponentReference.component.alpha = newAlpha;
            }
            
            if (facelessMeshComponentReference.component != null)
            {
                facelessMeshComponentReference.component.alpha = newAlpha;
            }
        }
        #endregion
        
        #region Gizmo Debug Drawings

        public void OnGizmoDraw(bool selected)
        {
            Color.Color c = Color.Color.white;
        
            if (ActorDebug)
            {
                var t = entity.transform;
                // Base to show the orientation of the Newton
                EntitiesGizmo.DrawDisc(entity.guid.ToString(), t.position, 0.25f, t.rotation, c);
                {
                    var m = t.localToWorldMatrix;
                    var fl = NumericsExtension.MultiplyPoint(m,new Vector3(0.1f,0,0.25f));
                    var fm = NumericsExtension.MultiplyPoint(m,new Vector3(0,0,0.325f));
                    var fr = NumericsExtension.MultiplyPoint(m,new Vector3(-0.1f,0,0.25f));
                    EntitiesGizmo.DrawLine(entity.guid +"p1", fl, fm, c);
                    EntitiesGizmo.DrawLine(entity.guid +"p2", fm, fr, c);
                }
            }
            if (DrawCharacterBounds)
            {
                Bounds b = new Bounds(humanoidComponent.hip.entity.transform.position);

                // join bounds for relevant body parts
                HumanBodyBone[] usefulBones = new HumanBodyBone[]
                {
                    HumanBodyBone.Hips,
                    HumanBodyBone.Chest,
                    HumanBodyBone.Head,
                    HumanBodyBone.LeftUpperArm,
                    HumanBodyBone.LeftHand,
                    HumanBodyBone.RightUpperArm,
                    HumanBodyBone.RightHand
                };

                foreach (var v in usefulBones)
                {
                    if (boneMeshColliders.TryGetValue(v, out var bone) && bone?.component != null)
                    {
                        // The bounds start as a zero-size box at the hip. The first collider's box
                        // replaces it instead of enclosing the hip point.
                        if (b.Size.LengthSquared() == 0)
                            b = bone.component.GetAABB();
                        else
                            b.Encapsulate(bone.component.GetAABB());
                    }
                }
                
                EntityGizmoShapes.DrawBounds(Name, b, c);
            }

            //draw sensors in betweenspace to understand correction magnitudes
            if (interferenceDebug || SensorDebugSettings.ShowSensorPositions || calibrationInfoDebug)
            {
                ((World)entity.world).TryGetActiveClipForMainTarget(animatableComponent, out var liveActorCilp);
                if (GetPairedBodyCapture()?.device is SmartsuitProComponent smartsuit)
                {
                    if (liveActorCilp is LiveActorClip localLiveActorClip &&
                        localLiveActorClip.GetActionForPoseCorrection() as SmartsuitProLiveAction is { } ssplc)
                    {
                        smartsuit = ssplc.solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();
                    }

                    // rotational corrections applied
                    if (SensorDebugSettings.ShowSensorPositions)
                    {
                        SmartsuitProNewtonRelations.DrawSensorsGizmos(smartsuit, this,
                            SensorDebugSettings.IncludeRaw,
                            SensorDebugSettings.IncludeMag,
                            SensorDebugSettings.IncludeGyro,
                            SensorDebugSettings.IncludeAccel,
                            SensorDebugSettings.IncludeSpace );
                    }

                    if (interferenceDebug)
                    {
                        //well this score doesn't exactly represent ik solve to T-pose.
                        var score = SmartsuitProNewtonRelations.CalibrationScore(smartsuit);
                        //DistortionEstimation - exposes error on two supposedly straight halfs of the body
                        SmartsuitProNewtonRelations.DistortionEstimation(smartsuit, this);

                        EntitiesGizmo.DrawText("score", humanoidComponent.chest.entity.transform.position,
                            score.ToString("0") + "° error");
                    }

                    if (calibrationInfoDebug && smartsuit.imuForwardPolynomial != null)
                    {
                        SmartsuitProNewtonRelations.DrawPolynomialVertical(smartsuit.imuForwardPolynomial,
                            Vector3.UnitX,
                            Color.Color.green, 1 / 360f, 0, 2);
                    }

                    if (smartsuit != null && SensorDebugSettings.IncludeSpace)
                    {
                        EntityGizmoShapes.Arc("cake", humanoidComponent.hip.entity.transform.position, Vector3.UnitY,
                            entity.transform.forward, 1f, -smartsuit.ForwardDirectionCorrection, 0,
                            Color.Color.orange);
                    }
                }
            }

            // Can either be set to active clip (Not fully tested) or locally overriden
            if (smartglovesDebug && TryGetActiveActorClip(out var ac))
            {
                var leftGlove =
                    ac?.GetLeftHandLayer()?.GetAnimatableTarget("Smartglove")?.target?.component?.entity
                        .GetComponent<SmartglovesComponent>();
                DebugDrawSmartGlove(leftGlove);

                var rightGlove =
                    ac?.GetRightHandLayer()?.GetAnimatableTarget("Smartglove")?.target?.component?.entity
                        .GetComponent<SmartglovesComponent>();
                DebugDrawSmartGlove(rightGlove);
            }

            if (TryGetPairedCoilPro(out var pairedCoil))
            {
                // A residual volume is assigned on demand if none is set or its size is zero,
                // before the coil draws itself.
                if (pairedCoil.device._activeResidualVolume == null ||
                    pairedCoil.device._activeResidualVolume.Size.X == 0f)
                    pairedCoil.device.SetActiveResidualVolume(pairedCoil.device.guid.ToString());
                pairedCoil.device.OnGizmoDraw(false);
            }

            if (footLocksDebug && TryGetActiveActorClip(out var timeActionOwner) &&
                timeActionOwner.GetBodyLayer() is BaseTimeActionLayer tal)
            {
                foreach (var curveReference in tal.curveShortcuts)
                {
                    // Curves other than the two foot labels resolve to the neck bone, which
                    // usually has no collider and is then skipped.
                    HumanBodyBone bone = curveReference.Label switch
                    {
                        "Left Foot" => HumanBodyBone.LeftFoot,
                        "Right Foot" => HumanBodyBone.RightFoot,
                        _ => HumanBodyBone.Neck
                    };

                    var foot = humanoidComponent.GetBoneEntity(bone);
                    if (foot == null) continue;

                    var collider = foot.GetComponentWithInterface<ICollider>();
                    if (collider == null) continue;

                    var footLowestPoint = collider.LowestPoint();
                    var footCenter = collider.GetAABB().Center;
                    var footContactPoint = new Vector3(footCenter.X, footLowestPoint.Y, footCenter.Z);

                    var footLockCurve = tal.action.baseFCurves
                        .GetBaseCurve(curveReference.CurvePath);
                    var addressableSuitConstraint = tal
                        .GetAnimatableTarget(curveReference.AnimatableKey)
                        .target.component.ResolvePath(curveReference.CurvePath);

                    if (addressableSuitConstraint == null) continue;
                    object i = addressableSuitConstraint.targetProperty.GetValue();
                    bool hasLock = false;
                    // Only a boxed true counts as a lock. Any other value type reads as unlocked.
                    if (i is bool b && b) hasLock = true;

                    Color.Color col = hasLock
                        ? curveReference.LabelColor
                        : Color.Color.grey;

                    EntitiesGizmo.DrawDisc(curveReference.Label, footContactPoint, 0.15f, Quaternion.Identity, col);
                    if (hasLock)
                    {
                        EntitiesGizmo.DrawDisc(curveReference.Label, footContactPoint, 0.145f, Quaternion.Identity,
                            col);
                        EntitiesGizmo.DrawDisc(curveReference.Label, footContactPoint, 0.14f, Quaternion.Identity,
                            col);
                    }
                }
            }


            if (centerOfMassDebug)
            {
                BodyCenterOfMassComponent c3 = humanoidComponent.hip.entity.GetComponent<BodyCenterOfMassComponent>();
                if (c3 != null)
                {
                    var cf = Color.Color.cyan;
                    var wf = Color.Color.blue;
                    Vector3 com = c3.GetCenterOfMass();
                    Vector3 lcom = c3.GetCenterOfMass(humanoidComponent.GetBoneEntity(HumanBodyBone.LeftUpperArm)
                            .name, humanoidComponent.GetBoneEntity(HumanBodyBone.LeftLowerArm).name,
                        humanoidComponent.GetBoneEntity(HumanBodyBone.LeftHand).name);
                    Vector3 rcom = c3.GetCenterOfMass(humanoidComponent.GetBoneEntity(HumanBodyBone.RightUpperArm)
                            .name, humanoidComponent.GetBoneEntity(HumanBodyBone.RightLowerArm).name,
                        humanoidComponent.GetBoneEntity(HumanBodyBone.RightHand).name);
                    EntitiesGizmo.DrawSphere("com", com, 0.15f, Color.Color.cyan);
                    Vector3 l = humanoidComponent.GetBoneEntity(HumanBodyBone.LeftUpperArm).transform
                        .GetWorldPosition();
                    Vector3 r = humanoidComponent.GetBoneEntity(HumanBodyBone.RightUpperArm).transform
                        .GetWorldPosition();
                    Vector3 groundPos = new Vector3(com.X, 0, com.Z);
                    EntitiesGizmo.DrawLine("com line", com, groundPos, wf);
                    EntitiesGizmo.DrawRay("com l line", l, Vector3.UnitY * -0.3f, wf);
                    EntitiesGizmo.DrawRay("com r line", r, Vector3.UnitY * -0.3f, wf);
                    EntitiesGizmo.DrawDisc("com projection", groundPos, 0.15f,
                        NumericsExtension.Euler(0, 0, 0), cf);
                    EntitiesGizmo.DrawSphere("com l", lcom, 0.050f, cf);
                    EntitiesGizmo.DrawSphere("com r", rcom, 0.050f, cf);
                    EntitiesGizmo.DrawLine("com l bob", l, lcom, cf);
                    EntitiesGizmo.DrawLine("com r bob", r, rcom, cf);
                }
            }

            if (ShowSkeleton)
            {
                var p = entity.root.GetComponentsInChildren<TransformComponent>();
                EntityGizmoShapes.RenderLinkedTransformComponents(p, 1f, true, true, false);
            }

            if (ShowHiPose && HasPoseProcessor())
            {
                var p = PoseProcessor.GetHiPoseTransforms();
                EntityGizmoShapes.RenderLinkedTransforms(p, true, true, entity.transform.localToWorldMatrix);
            }

            DrawGizmoActions();
        }

        /// <summary>
        /// Draw debug markers (as gizmos) for the smartgloves.
        /// </summary>
        /// <param name="smartglove"></param>
        private void DebugDrawSmartGlove(SmartglovesComponent smartglove)
        {
            if (smartglove == null) return;
            SmartGlovesNewtonRelations.GetHandPosition(smartglove, out var handPosition, out var orientation, out var elbowPosition, this);
            // global space coil centers
            var coil = ((World)entity.world).GetCoilPro();
            if (coil != null)
            {
                // position of smartgloves sensor in live world space
                SmartGlovesNewtonRelations.TryGetArmSensorPosition(smartglove, out var p, out var q);
                p = coil.TransformPosition(p);
                q = coil.TransformRotation(q);
                var m = NumericsExtension.ComposeMatrix(p, q);

                // recovered direction of smartgloves sensor in live world space
                var sgc = coil.TransformPosition(elbowPosition);

                var hh = coil.TransformPosition(handPosition);

                EntitiesGizmo.DrawLine("lowerArmLine", sgc, hh, Color.Color.grey);

                if (smartglove.TryGetEMFCovariancePositionTransform(out var covt))
                {
                    // mathematical representation of covariance
                    EntityGizmoShapes.DrawWireSphere("PosCovariance", coil.GetLocalToWorldMatrix() * covt,
                        Color.Color.magenta);
                }

                // red is bad, green is good
                var residualSize = smartglove.GetCoilProSensorEmfResidual() * 0.01f;
                // The sphere grows with the EMF residual, scaled by 0.01, and its color moves from
                // red to green as position trust rises.
                EntitiesGizmo.DrawSphere("emf_error",
                    p, residualSize,
                    Color.Color.LerpHSL(
                        Color.Color.red, Color.Color.green, smartglove.GetCoilProSensorPositionTrust()));

                // invert would be poorly aligned with the Coil
                if (!smartglove.IsCoilProSensorEmfFlipDecided())
                {
                    // Three arcs 120 degrees apart mark a sensor whose EMF flip has not been
                    // decided yet.
                    var radius = 0.2f;
                    EntityGizmoShapes.Arc("outside", p, Vector3.UnitZ, Vector3.UnitY, radius, 45,
                        135, Color.Color.white, 6, false);

                    EntityGizmoShapes.Arc("outside",
                        p,
                        NumericsExtension.Euler(0, 120, 0).MultiplyWithVector(Vector3.UnitZ),
                        Vector3.UnitY, radius, 45, 135, Color.Color.white, 6, false);

                    EntityGizmoShapes.Arc("outside",
                        p,
                        NumericsExtension.Euler(0, -120, 0).MultiplyWithVector(Vector3.UnitZ),
                        Vector3.UnitY, radius, 45, 135, Color.Color.white, 6, false);
                }

                if (smartglove.IsCoilProSensorEmfSaturated())
                {
                    EntitiesGizmo.DrawLine("saturation warning", coil.TransformPosition(Vector3.Zero), p,
                        Color.Color.red);
                }


                EntitiesGizmo.DrawText("arm",
                    NumericsExtension.MultiplyPoint(m, Vector3.Zero) + new Vector3(0f, 0.05f, 0f),
                    smartglove.IsRight ? "R" : "L", 0.5f);

                SmartGlovesNewtonRelations.DrawSensors(smartglove, coil,
                    new Color.Color(0.2f, 0.8f, 1, 1));
            }

            var newtonOrientation =
                smartglove.IsRight ? humanoidComponent.righthand.entity.transform : humanoidComponent.lefthand.entity.transform;

            SmartGlovesNewtonRelations.DrawSensors(this, smartglove);
                SmartGlovesNewtonRelations.DrawSensors(smartglove, newtonOrientation.position, this);
        }

        internal void AddDrawAction(Action action, long id = 0, float time = 0f)
        {
            // AddDrawAction and DrawGizmoActions both take this lock, so enqueueing can come from
            // other threads.
            lock (_gizmoLock)
            {
                // At most 10 actions are queued between draws. Any extra actions are dropped
                // silently.
                if (_gizmoActions.Count < 10) // magic number, I know  
                    _gizmoActions.Add((action, id, time));
            }
        }
        void DrawGizmoActions()
        {
            lock (_gizmoLock)
            {
                foreach (var a in _gizmoActions)
                {
                    a.Item1.Invoke();
                }

                // Queued actions run exactly once, because the queue is cleared after each draw.
                _gizmoActions.Clear();
            }
        }
        #endregion

        #region Prepare Mesh for Suit Types

        /// <summary>
        /// Prepares the Newton for full performance capture. Reverts to <see cref="BaseMeshColliderComponent"/>s.
        /// </summary>
        internal void PrepareForFullPerformance()
        {
            SmartsuitProNewtonRelations.PrepareNewtonMeshes(this, SmartsuitProNewtonRelations.NewtonMode.FULLPERFORMANCE);
        }
        
        internal void PrepareForRightHandGlove()
        {
            SmartsuitProNewtonRelations.PrepareNewtonMeshes(this, SmartsuitProNewtonRelations.NewtonMode.RIGHTHAND);
            SmartsuitProNewtonRelations.RemoveUncoveredColliders(this);
        }

        internal void PrepareForLeftHandGlove()
        {
            SmartsuitProNewtonRelations.PrepareNewtonMeshes(this, SmartsuitProNewtonRelations.NewtonMode.LEFTHAND);
            SmartsuitProNewtonRelations.RemoveUncoveredColliders(this);
        }

        internal void PrepareForSmartGloves()
        {
            // NewtonBody visibility is determined by whether the LiveBodyCapture is present
            SmartsuitProNewtonRelations.PrepareNewtonMeshes(this, new[] { typeof(NewtonLeftHandMeshComponent), typeof(NewtonRightHandMeshComponent) });
            SmartsuitProNewtonRelations.RemoveUncoveredColliders(this);
        }

        #endregion

        #region Actor Visibility Toggles

        /// <summary>
        /// Get the state of the visibility of the Newton face.
        /// </summary>
        /// <returns></returns>
        public bool GetShowNewtonFace()
        {
            if (faceMeshComponentReference.component != null)
                return faceMeshComponentReference.component.Visible;
            return false;
        }

        /// <summary>
        /// Change the Newton face mesh visibility.
        /// </summary>
        /// <param name="show"></param>
        public void SetShowNewtonFace(bool show = true)
        {
            if (faceMeshComponentReference.component != null && facelessMeshComponentReference.component != null)
            {
                faceMeshComponentReference.component.Visible = show;
                // Face and faceless meshes are kept mutually exclusive, and only when both exist.
                facelessMeshComponentReference.component.Visible = !show;
            }
        }

        /// <summary>
        /// Change the NewtonComponent mesh visibility.
        /// </summary>
        /// <param name="show"></param>
        public void SetShowNewtonBody(bool show)
        {
            meshComponent.Visible = show;
            // The faceless mesh shows only while the body shows and the face mesh is hidden.
            facelessMeshComponentReference.component.Visible = show && !(faceMeshComponentReference.component?.Visible ?? false);
        }

        /// <summary>
        /// Change the visibility of the Newton hands.
        /// </summary>
        /// <param name="show"></param>
        public void SetShowNewtonHands(bool show)
        {
            _logger.Information("Hands only currently not implemented.");
        }

        public bool GetShowNewtonBody()
        {
            // The body counts as shown whenever any body capture is paired, connected or not.
            return GetPairedBodyCapture() != null;
        }

        #endregion

        #region IK Foot Lock Copying (Experimental)

        public bool CopyFootLocksCurves(TimeAction timeAction, bool fetchCurveKeys = false,
            bool removeDuplicatesFilter = true,
            Entities.Animation.AnimXCurves.FloatCurve leftFootLocksCopy = null,
            Entities.Animation.AnimXCurves.FloatCurve rightFootLocksCopy = null)
        {
            // Only run on Newton Components, only exists in these
            if (timeAction.animatables
                    .Find(e =>
                        e.GetKey() == "SmartSuitPro") == null
                && timeAction.animatables
                    .Find(e => e.target.component == this.animatableComponent) == null)
            {
                _logger.Warning("CopyFootLocksCurves failed on action " + timeAction.name);
                return false;
            }

            var footLockPropertyPaths = new[]
            {
                this.animatableComponent.GetPathForPropertyInComponent(
                    this.footGaitAnalyzerComponent.LeftFootAnalyzer, nameof(BipedGaitFootAnalyzerComponent.isLocked)),
                this.animatableComponent.GetPathForPropertyInComponent(
                    this.footGaitAnalyzerComponent.RightFootAnalyzer, nameof(BipedGaitFootAnalyzerComponent.isLocked))
            };

            var leftRightIndex = 0;
            foreach (var propertyPath in footLockPropertyPaths)
            {
                // Check for existing curve
                // Not all actions will have the default locks active upon generations, heavily depended on where the actions was created.
                if (timeAction.GetFCurve("*MainTarget*", propertyPath.ToString())
                    is not Entities.Animation.AnimXCurves.FloatCurve floatCurve) continue;

                // Prepare a curve key
                var cKeyLF = leftRightIndex == 0 ? leftFootLocksCopy : rightFootLocksCopy;
                if (cKeyLF == null)
                {
                    // Find a prepared backup curve if compatible with this version was precreated
                    cKeyLF = timeAction.GetFCurve("*MainTarget*", propertyPath + "Copy")
                        as Entities.Animation.AnimXCurves.FloatCurve;

                    if (cKeyLF == null)
                    {
                        // Create a new copy used to indicate the original value was modified
                        // You cannot copy from the action you are adding on
                        cKeyLF = timeAction.CreateDefaultFCurveForType(propertyPath.targetProperty.AccessorType) as
                            Entities.Animation.AnimXCurves.FloatCurve;
                        timeAction.AddFCurve("*MainTarget*", propertyPath + "Copy",
                            cKeyLF);
                    }
                }

                if (!fetchCurveKeys)
                {
                    if (removeDuplicatesFilter)
                    {
                        if (floatCurve is { } chosenCurve)
                        {
                            // Duplicate keys are removed from the source before it is backed up,
                            // so the backup holds the filtered curve.
                            BooleanCurveSegmentManager.RemoveDublicateKeys(chosenCurve, null);
                        }
                    }

                    // Copy keyframes into copied curve for restoration in future
                    cKeyLF.CopyFrom(floatCurve);
                }
                else
                {
                    // Restore keyframes from the copied curve
                    floatCurve.CopyFrom(cKeyLF);
                }

                leftRightIndex++;
            }
            // Returns true only if both left and right foot lock curves existed. A missing curve
            // is skipped and leaves the counter short.
            return leftRightIndex == footLockPropertyPaths.Length;
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Convert a <see cref="SmartsuitMCUSensorType"/> to a <see cref="HumanBodyBone"/>.
        /// </summary>
        /// <param name="sensorType"></param>
        /// <returns></returns>
        public static HumanBodyBone ConvertMCUSensorTypeToHumanBodyBone(SmartsuitMCUSensorType sensorType)
        {
            // Paired hip and chest sensors collapse onto a single bone each. Unlisted sensors map
            // to Unknown.
            return sensorType switch
            {
                SmartsuitMCUSensorType.LeftHip or SmartsuitMCUSensorType.RightHip => HumanBodyBone.Hips,
                SmartsuitMCUSensorType.LeftUpperLeg => HumanBodyBone.LeftUpperLeg,
                SmartsuitMCUSensorType.LeftLowerLeg => HumanBodyBone.LeftLowerLeg,
                SmartsuitMCUSensorType.LeftFoot => HumanBodyBone.LeftFoot,
                SmartsuitMCUSensorType.LeftChest or SmartsuitMCUSensorType.RightChest => HumanBodyBone.Chest,
                SmartsuitMCUSensorType.LeftShoulder => HumanBodyBone.LeftShoulder,
                SmartsuitMCUSensorType.LeftUpperArm => HumanBodyBone.LeftUpperArm,
                SmartsuitMCUSensorType.LeftLowerArm => HumanBodyBone.LeftLowerArm,
                SmartsuitMCUSensorType.LeftHand => HumanBodyBone.LeftHand,
                SmartsuitMCUSensorType.Head => HumanBodyBone.Head,
                SmartsuitMCUSensorType.RightShoulder => HumanBodyBone.RightShoulder,
                SmartsuitMCUSensorType.RightUpperArm => HumanBodyBone.RightUpperArm,
                SmartsuitMCUSensorType.RightLowerArm => HumanBodyBone.RightLowerArm,
                SmartsuitMCUSensorType.RightHand => HumanBodyBone.RightHand,
                SmartsuitMCUSensorType.RightUpperLeg => HumanBodyBone.RightUpperLeg,
                SmartsuitMCUSensorType.RightLowerLeg => HumanBodyBone.RightLowerLeg,
                SmartsuitMCUSensorType.RightFoot => HumanBodyBone.RightFoot,
                _ => HumanBodyBone.Unknown
            };
        }
        
        internal Vector3 CalculateResetOffset()
        {
            // It's unlikely but possible that entity would be null or the world null without synchronization.
            if (entity == null || entity.world == null )
                return Vector3.Zero;

            // Ghost state is taken from anywhere under the root, and the other entities are
            // compared with the same test.
            var isGhost = entity.root.GetComponentInChildren<GhostComponent>() != null;
            int index = 0;
            var w = (World)entity.world;
            lock (w.playbacklock)
            {
                foreach (var e in ((World)entity?.world)?.RootEntities)
                {
                    var liveInput = e.GetComponentInChildren<NewtonComponent>();
                    var isGhostEntity = e.GetComponentInChildren<GhostComponent>() != null;

                    // Only calculate a new standing position for non-ghost and equal to source components
                    if (liveInput == this)
                    {
                        break;
                    }
                    else if (liveInput != null && isGhostEntity == isGhost)
                    {
                        index++;
                    }
                }
            }

            // The actor is offset 1 unit along X for each earlier root entity that holds a Newton
            // of the same ghost state. The first such actor stays at the origin.
            return new Vector3(1f * index, 0, 0);
        }

        /// <summary>
        /// Retrieve the location of this <see cref="NewtonComponent"/> in an ordered list of visible <see cref="NewtonComponent"/>s.
        /// </summary>
        /// <param name="index">The current index.</param>
        /// <param name="count">The total count.</param>
        internal void GetLiveNewtonIndex(out int index, out int count)
        {
            index = 0;
            count = 0;
            foreach (var e in ((World)entity?.world)?.RootEntities)
            {
                // Only root entities that carry a Newton directly, are not ghosts and are visible
                // are counted. This keeps index and count consistent with each other.
                if (e.GetComponent<NewtonComponent>() is { } newton &&
                    e.GetComponent<GhostComponent>() == null && newton.IsVisible)
                {
                    if (newton == this)
                        index = count;
                    count++;
                }
            }
        }
        
        #endregion

        #region NewtonComponent Utility Methods
        
        /// <summary>
        /// Get the active <see cref="IActorClip"/> of the <see cref="NewtonComponent"/>, if any.
        /// </summary>
        public bool TryGetActiveActorClip(out IActorClip iActorClip)
        {
            if (((World)entity.world).TryGetActiveClipForMainTarget(animatableComponent, out var iClip)
                && iClip is IActorClip ac)
            {
                iActorClip = ac;
                return true;
            }
            else
            {
                iActorClip = null;
                return false;
            }
        }
        
        /// <summary>
        /// Get the <see cref="LiveActorClip"/> if it's paired to the <see cref="NewtonComponent"/>
        /// </summary>
        public bool TryGetLiveActorClip(out LiveActorClip liveActorClip) =>
            ((World)entity.world).TryGetLiveActorClip(entity, out liveActorClip);

        #endregion

        #region SensorHubDevices

        #region Smartglove Left

        /// <summary>
        /// Returns null if no paired <see cref="SmartglovesComponent"/> wrapped in a<see cref="IWorld.PairedSensorhubDevice{T}"/>.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public IWorld.PairedSensorhubDevice<SmartglovesComponent> GetPairedSmartgloveLeft(bool ignoreDisconnected = false)
        {
            var p = ((World)entity?.world)?.GetPairedSmartgloveLeft(this);

            if (p == null) return null;
            // Returns null both when nothing is paired and, if requested, when the pairing is not
            // live.
            if (ignoreDisconnected && !p.IsLive) return null;
            return p;
        }
        
        /// <summary>
        /// Try to find a paired <see cref="SmartglovesComponent"/> wrapped in a <see cref="IWorld.PairedSensorhubDevice{T}"/>.
        /// </summary>
        /// <param name="pairedSensorHubDevice"></param>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool TryGetPairedSmartgloveLeft(out IWorld.PairedSensorhubDevice<SmartglovesComponent> pairedSensorHubDevice,
            bool ignoreDisconnected = false)
        {
            pairedSensorHubDevice = GetPairedSmartgloveLeft(ignoreDisconnected);
            return pairedSensorHubDevice != null;
        }

        /// <summary>
        /// Check if paired to a <see cref="SmartglovesComponent"/>.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool IsPairedToSmartgloveLeft(bool ignoreDisconnected = false)
        {
            return TryGetPairedSmartgloveLeft(out _, ignoreDisconnected);
        }

        #endregion

        #region Smartglove Right

        /// <summary>
        /// Returns null if no paired <see cref="SmartglovesComponent"/> wrapped in a<see cref="IWorld.PairedSensorhubDevice{T}"/>.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public IWorld.PairedSensorhubDevice<SmartglovesComponent> GetPairedSmartgloveRight(
            bool ignoreDisconnected = false)
        {
            var p = ((World)entity?.world)?.GetPairedSmartgloveRight(this);

            if (p == null) return null;
            if (ignoreDisconnected && !p.IsLive) return null;
            return p;
        }

        /// <summary>
        /// Try to find a paired <see cref="SmartglovesComponent"/> wrapped in a <see cref="IWorld.PairedSensorhubDevice{T}"/>.
        /// </summary>
        /// <param name="pairedSensorHubDevice"></param>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool TryGetPairedSmartgloveRight(
            out IWorld.PairedSensorhubDevice<SmartglovesComponent> pairedSensorHubDevice,
            bool ignoreDisconnected = false)
        {
            pairedSensorHubDevice = GetPairedSmartgloveRight(ignoreDisconnected);
            return pairedSensorHubDevice != null;
        }

        /// <summary>
        /// Check if paired to a <see cref="SmartglovesComponent"/>.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool IsPairedToSmartgloveRight(bool ignoreDisconnected = false)
        {
            return TryGetPairedSmartgloveRight(out var _, ignoreDisconnected);
        }

        #endregion

        #region Smartgloves (Either A or B)

        /// <summary>
        /// Check if paired to a <see cref="SmartglovesComponent"/>.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool IsPairedToSmartgloves(bool ignoreDisconnected = false) =>
            IsPairedToSmartgloveLeft(ignoreDisconnected) || IsPairedToSmartgloveRight(ignoreDisconnected);

        #endregion

        #region Face Capture

        /// <summary>
        /// Returns null if no paired <see cref="FaceCaptureComponent"/> wrapped in a<see cref="IWorld.PairedSensorhubDevice{T}"/>.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public IWorld.PairedSensorhubDevice<FaceCaptureComponent> GetPairedFaceCapture(bool ignoreDisconnected = false)
        {
            var p = ((World)entity?.world)?.GetPairedFaceCapture(this);

            if (p == null) return null;
            if (ignoreDisconnected && !p.IsLive) return null;
            return p;
        }

        /// <summary>
        /// Try to find a paired <see cref="FaceCaptureComponent"/> wrapped in a <see cref="IWorld.PairedSensorhubDevice{T}"/>.
        /// </summary>
        /// <param name="pairedFaceCapture"></param>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool TryGetPairedFaceCapture(out IWorld.PairedSensorhubDevice<FaceCaptureComponent> pairedFaceCapture,
            bool ignoreDisconnected = false)
        {
            pairedFaceCapture = GetPairedFaceCapture(ignoreDisconnected);
            return pairedFaceCapture != null;
        }

        /// <summary>
        /// Check if paired to a <see cref="FaceCaptureComponent"/>.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool IsPairedToFaceCapture(bool ignoreDisconnected = false)
        {
            return TryGetPairedFaceCapture(out _, ignoreDisconnected);
        }

        /// <summary>
        /// Check if paired to a Smartglove, but not a suit.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool IsPairedToOnlyGloves(bool ignoreDisconnected = false) => !IsPairedToBodyCapture(ignoreDisconnected) &&
                                                                             IsPairedToSmartgloves(ignoreDisconnected);

        #endregion

        #region Coil Pro

        /// <summary>
        /// Returns null if no paired <see cref="CoilProComponent"/> wrapped in a<see cref="IWorld.PairedSensorhubDevice{T}"/>.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public IWorld.PairedSensorhubDevice<CoilProComponent> GetPairedCoilPro(bool ignoreDisconnected = false)
        {
            var p = ((World)entity?.world)?.GetPairedCoilPro(this);

            if (p == null) return null;
            if (ignoreDisconnected && !p.IsLive) return null;
            return p;
        }

        /// <summary>
        /// Try to find a paired <see cref="CoilProComponent"/> wrapped in a <see cref="IWorld.PairedSensorhubDevice{T}"/>.
        /// </summary>
        /// <param name="pairedCoilPro"></param>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool TryGetPairedCoilPro(out IWorld.PairedSensorhubDevice<CoilProComponent> pairedCoilPro,
            bool ignoreDisconnected = false)
        {
            pairedCoilPro = GetPairedCoilPro(ignoreDisconnected);
            return pairedCoilPro != null;
        }

        /// <summary>
        /// Check if paired to a <see cref="CoilProComponent"/>.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool IsPairedToCoilPro(bool ignoreDisconnected = false)
        {
            return TryGetPairedCoilPro(out _, ignoreDisconnected);
        }

        #endregion

        #region SensorHubAny

        /// <summary>
        /// Checks if the <see cref="NewtonComponent"/> is paired to either a full-performance Smartsuit Pro or a set of Smartgloves.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool IsPairedToAnySensorHubDevice(bool ignoreDisconnected = false) =>
            IsPairedToSmartsuitPro(ignoreDisconnected) || IsPairedToSmartgloves(ignoreDisconnected);

        /// <summary>
        /// Checks if the <see cref="NewtonComponent"/> is paired to either a full-performance Smartsuit Pro or a set of Smartgloves and gives a bool for each result.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <param name="isPairedToSmartsuitPro"></param>
        /// <param name="isPairedToSmartgloveLeft"></param>
        /// <param name="isPairedToSmartgloveRight"></param>
        /// <returns></returns>
        public bool IsPairedToAnySensorHubDevice(bool ignoreDisconnected, out bool isPairedToSmartsuitPro,
            out bool isPairedToSmartgloveLeft, out bool isPairedToSmartgloveRight)
        {
            isPairedToSmartsuitPro = IsPairedToSmartsuitPro(ignoreDisconnected);
            isPairedToSmartgloveLeft = IsPairedToSmartgloveLeft(ignoreDisconnected);
            isPairedToSmartgloveRight = IsPairedToSmartgloveRight(ignoreDisconnected);
            return isPairedToSmartsuitPro || isPairedToSmartgloveLeft || isPairedToSmartgloveRight;
        }

        public bool IsPairedToAnyDevice(bool ignoreDisconnected = false) =>
            IsPairedToBodyCapture(ignoreDisconnected) || IsPairedToSmartgloveLeft(ignoreDisconnected) ||
            IsPairedToSmartgloveRight(ignoreDisconnected) ||
            IsPairedToFaceCapture(ignoreDisconnected);

        /// <summary>
        /// Checks if the <see cref="NewtonComponent"/> is paired to one or more disconnected device.
        /// </summary>
        /// <returns></returns>
        public bool IsPairedToDisconnectedSensorHubDevices() =>
            GetNumberOfPairedSensorHubDevices(false) > GetNumberOfPairedSensorHubDevices(true);

        public (bool, bool, bool, bool) GetPairedStatus(bool ignoreDisconnected = false) => new ValueTuple<bool, bool, bool, bool>(
            IsPairedToBodyCapture(ignoreDisconnected),
            IsPairedToSmartgloveLeft(ignoreDisconnected),
            IsPairedToSmartgloveRight(ignoreDisconnected),
            IsPairedToFaceCapture(ignoreDisconnected));

        public int GetNumberOfPairedSensorHubDevices(bool ignoreDisconnected = false)
        {
            var c = 0;

            if (IsPairedToBodyCapture(ignoreDisconnected))
            {
                c++;
            }

            if (IsPairedToSmartgloveLeft(ignoreDisconnected))
            {
                c++;
            }

            if (IsPairedToSmartgloveRight(ignoreDisconnected))
            {
                c++;
            }

            return c;
        }
        #endregion

        #region Local captures (Smartsuit)

        /// <summary>
        /// Checks if the <see cref="NewtonComponent"/> is marked as a preview of an unpaired live input.
        /// </summary>
        /// <returns></returns>
        public bool IsUnpairedLiveInputGhost() => ghostComponent != null;

        /// <summary>
        /// Get a <see cref="IWorld.PairedSensorhubDevice{T}"/> if the <see cref="NewtonComponent"/> is paired to either a Smartsuit Pro or some other body capture device.
        /// </summary>
        /// <param name="smartsuitOnly"></param>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public IWorld.PairedSensorhubDevice<BaseLiveInputComponent> GetPairedBodyCapture(bool smartsuitOnly = false, bool ignoreDisconnected = false)
        {
            var p = ((World)entity?.world)?.GetPairedBodyCapture(this);

            if (p == null) return null;
            // The type filter is applied before the live filter, and either one can yield null.
            if (smartsuitOnly && p.liveAction is not SmartsuitProLiveAction) return null;
            if (ignoreDisconnected && !p.IsLive) return null;
            return p;
        }
        
        public bool TryGetPairedBodyCapture(out IWorld.PairedSensorhubDevice<BaseLiveInputComponent> pairedSensorHubDevice, bool ignoreDisconnected = false, bool smartsuitOnly = false)
        {
            pairedSensorHubDevice = GetPairedBodyCapture(smartsuitOnly, ignoreDisconnected );
            return pairedSensorHubDevice != null;
        }

        /// <summary>
        /// Checks if the <see cref="NewtonComponent"/> is paired to a Smartsuit Pro or some other body capture device.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool IsPairedToBodyCapture(bool ignoreDisconnected = false)
        {
            return TryGetPairedBodyCapture(out _, ignoreDisconnected);
        }
        
        /// <summary>
        /// Checks if the <see cref="NewtonComponent"/> is paired to a Smartsuit or a Smartsuit Pro.
        /// </summary>
        /// <param name="ignoreDisconnected"></param>
        /// <returns></returns>
        public bool IsPairedToSmartsuitPro(bool ignoreDisconnected = false)
        {
            return TryGetPairedBodyCapture(out _, ignoreDisconnected, smartsuitOnly: true);
        }
        #endregion

        #endregion
        
        #region Coil Pro utility methods

        /// <summary>
        /// Is Coil Pro is not connected, returns true. Otherwise, is Coil Pro is connected, returns true if only if both <see cref="SmartglovesComponent"/> are within range.
        /// </summary>
        /// <param name="isTooClose"></param>
        /// <param name="isTooFarAway"></param>
        /// <param name="rangeThresholdModifier">Multiplier for the range thresholds.</param>
        /// <returns></returns>
        public bool IsCoilInRange(out bool isTooClose, out bool isTooFarAway, float rangeThresholdModifier = 1f)
        {
            isTooClose = false;
            isTooFarAway = false;

            // Without a Coil Pro the range check passes. With one, both gloves are assumed paired,
            // because their devices are read directly.
            if (!CoilProHelper.IsCoilProConnected(this, out _)) return true;

            var inRangeLeft = GetPairedSmartgloveLeft().device.IsCoilProInRange(out var tooCloseL,
                out var tooFarAwayL, rangeThresholdModifier);
            var inRangeRight = GetPairedSmartgloveRight().device.IsCoilProInRange(out var tooCloseR,
                out var tooFarAwayR, rangeThresholdModifier);

            isTooClose = tooCloseL || tooCloseR;
            // The too-close and too-far flags are combined across the gloves, so both can be true
            // at once.
            isTooFarAway = tooFarAwayL || tooFarAwayR;

            return inRangeLeft && inRangeRight;
        }

        /// <summary>
        /// Is Coil Pro is not connected, returns true. Otherwise, is Coil Pro is connected, returns true if only if both <see cref="SmartglovesComponent"/> has decided their EMF flip.
        /// </summary>
        /// <returns></returns>
        public bool IsCoilEmfFlipDecided()
        {
            // Without a Coil Pro the flip counts as decided. Otherwise both gloves must have
            // decided.
            if (!CoilProHelper.IsCoilProConnected(this, out _)) return true;
            return GetPairedSmartgloveLeft().device.IsCoilProSensorEmfFlipDecided() &&
                   GetPairedSmartgloveRight().device.IsCoilProSensorEmfFlipDecided();
        }


        /// <summary>
        /// Is Coil Pro is not connected, returns false. Otherwise, is Coil Pro is connected, returns true if either <see cref="SmartglovesComponent"/> has saturated it's magnetic field sensor.
        /// </summary>
        /// <returns></returns>
        public bool IsCoilEmfSaturated()
        {
            // Without a Coil Pro nothing counts as saturated. Otherwise one saturated glove is
            // enough.
            if (!CoilProHelper.IsCoilProConnected(this, out _)) return false;
            return GetPairedSmartgloveLeft().device.IsCoilProSensorEmfSaturated() ||
                   GetPairedSmartgloveRight().device.IsCoilProSensorEmfSaturated();
        }

        /// <summary>
        /// True when the body model of this actor's locomotion has a locked (ground contact)
        /// sensor on the bone; false without a body model.
        /// </summary>
        public bool IsSensorBoneLocked(HumanBodyBone bone)
        {
            return locomotionComponent?.bodymodel?.sensors.Exists(s => s.humanBodyBone == bone && s.isLocked) ?? false;
        }

        /// <summary>
        /// Returns true if the Coil Pro is connected and the signal quality of both gloves is at least the provided quality, otherwise returns false. 
        /// </summary>
        /// <param name="quality"></param>
        /// <returns></returns>
        public bool IsCoilResidualOfMinQuality(CoilResidualQuality quality)
        {
            if (!CoilProHelper.IsCoilProConnected(this, out _)) return false;

            var leftQuality = CoilProHelper.GetCoilSignalQuality(GetPairedSmartgloveLeft().device);
            var rightQuality = CoilProHelper.GetCoilSignalQuality(GetPairedSmartgloveRight().device);

            // Passes only when both gloves' quality values are at or below the requested one, so a
            // lower enum value counts as better quality here. With no Coil Pro connected this
            // returns false, but IsCoilProCalibrationAllowed checks the connection first and never
            // reaches this on that path.
            return leftQuality <= quality && rightQuality <= quality;
        }
        #endregion

        #region Logging

        /// <summary>
        /// The internal <see cref="ILogger"/> used by instances of this class.
        /// </summary>
        [MessagePack.IgnoreMember]
        private static readonly ILogger _logger = Logger.GetLogger<NewtonComponent>();

        #endregion
    }
}
