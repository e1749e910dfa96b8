using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Exceptions;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using MessagePack;
using Serilog;
using System.Collections.Generic;
using Logger = Entities.Abstractions.Helper.Logger;

namespace Entities.Animation.Actions.LiveActions
{
    /// <summary>
    /// Live action of one smartglove: a SmartglovesConstraint poses the paired Newton's hand and arm
    /// from the glove's sensors, and recording keys the glove's sensors into curves.
    /// </summary>
    [MessagePackObject(false)]
    public class SmartgloveLiveAction : BaseLiveAction, IMessagePackSerializationCallbackReceiver
    {
        private const int SMARTGLOVE_PRODUCT_ID = 1832731038;

        /// <summary>
        /// Not serialized, so it does not need to be written into saved data.
        /// </summary>
        [IgnoreMember]
        public override bool HasDirectDataAssignment => true;

        /// <summary>
        /// Used only when deserializing; the base fields are filled from the data.
        /// </summary>
        [SerializationConstructor]
        private SmartgloveLiveAction()
        {
        }

        public SmartgloveLiveAction(string name, string deviceID)
            : base(name, deviceID, SMARTGLOVE_PRODUCT_ID, Logger.GetLogger<SmartgloveLiveAction>())
        {
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            // Data deserialized with a product ID of 0 gets the glove's product ID back.
            if (ProductID == 0)
            {
                ProductID = SMARTGLOVE_PRODUCT_ID;
            }
        }

        /// <summary>
        /// Adds the glove constraint reading the glove found under myReferenceKey.
        /// </summary>
        public void InitializeConstraints(string myReferenceKey, SmartglovesComponent inputDevice)
            => InitializeConstraints(myReferenceKey, inputDevice, null);

        public override void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent,
                                                   List<object> bundledCommands)
        {
            SmartglovesConstraint constraint = new SmartglovesConstraint();
            // The source path points at the glove component under the given reference key.
            constraint.smartgloveSource.SetPath(animatableKey,
                AnimatableComponent.GetPathForComponentOfType(typeof(SmartglovesComponent)));
            AddConstraint(constraint);

            if (bundledCommands != null)
            {
                // The command path is followed by the array of added constraints; the two entries
                // are read as a pair.
                bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "constraints",
                                                                                         "containers") + "#Add");
                bundledCommands.Add(new SmartglovesConstraint[] { constraint });
            }
        }

        /// <summary>
        /// With a Coil Pro the glove's arm sensor is placed in the world, so the constraint drives the
        /// lower arm from it; without one the lower arm keeps its pose.
        /// </summary>
        public void InitializeCoilProAvailability(SmartglovesComponent smartglove)
        {
            var constraint = GetFirstConstraintByType<SmartglovesConstraint>();
            // Without a glove constraint there is nothing to set.
            if (constraint != null)
                constraint.keepLowerArm = !smartglove.IsCoilProAvailable();
        }

        /// <summary>
        /// Keys the calibration of every sensor of the glove into the target action.
        /// </summary>
        public void AddCalibrationKeys(TimeAction targetAction, SmartglovesComponent device, List<object> bundledCommands)
        {
            // A null device keys nothing and does not wait for the frame cache either.
            if (device == null)
                return;

            foreach (var mcuComponent in device.GetAllMCUComponents())
            {
                // Both keys go on the live target reference, once for every MCU component of the
                // glove.
                targetAction.ClearAndKeyProperty(newValue: mcuComponent.calibrationOffset, component: mcuComponent, referenceKey: liveTargetReferenceKey, propertyName: "calibrationOffset", bundledCommands: bundledCommands);
                targetAction.ClearAndKeyProperty(newValue: mcuComponent.GetRawForwardDirection(), component: mcuComponent, referenceKey: liveTargetReferenceKey, propertyName: "forwardDirection", bundledCommands: bundledCommands);
            }

            // The recording cache is built after the calibration keys exist.
            WaitForPreparingFrameCache();
        }

        protected override void PrepareRecordingFrameCacheInternal()
        {
            var smartglove = liveTargetReference.component?.entity?.GetComponent<SmartglovesComponent>();
            // Without a glove on the target entity, no recording action or cache is created.
            if (smartglove == null)
                return;

            CreateRecordingAction();
            recordingAction.AddReference(liveTargetReferenceKey, liveTargetReference.component);

            recordingFrameCache = new SensorHubFrameCache<SmartgloveFrameToWorldUpdater, SmartglovesComponent>();
            var options = new AddCurveToActionOptions
            {
                animatableComponent = liveTargetReference.component,
                liveAction = this,
                recordingAction = recordingAction,
                component = smartglove,
            };

            // A cache whose curves could not be prepared is freed so that it is not used for
            // recording.
            if (!recordingFrameCache.TryPrepareRecordingCurvesCache(options))
                FreeRecordingFrameCache();
        }

        public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2,
                                                    BaseClip clip, BaseLiveInputComponent liveInputComponent,
                                                    NewtonComponent newtonComponent,
                                                    List<object> bundledCommands)
        {
            // Pairing requires the glove constraint that InitializeConstraints added.
            if (!(FindConstraint(x => x is SmartglovesConstraint) is SmartglovesConstraint constraint))
                throw new PairInputDeviceException("smartglove input constraint is not found");

            var deviceAnimatable = liveInputComponent.entity.GetComponent<AnimatableComponent>();
            BaseLayer layer = clip.GetFirstLayerUsingAction(this);

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                "constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                "constrainedComponent", "componentPath",
                newtonComponent.animatableComponent.GetPathForComponent(newtonComponent), bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                "smartgloveSource", "animatableKey", animatableKey, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                "smartgloveSource", "componentPath", deviceAnimatable.GetPathForComponent(liveInputComponent),
                bundledCommands);

            // The paths are also set directly on this constraint, whatever the bundle calls
            // recorded.
            constraint.constrainedComponent.SetPath(MAIN_TARGET_REFERENCE_KEY,
                newtonComponent.animatableComponent.GetPathForComponent(newtonComponent));
            constraint.smartgloveSource.SetPath(animatableKey, deviceAnimatable.GetPathForComponent(liveInputComponent));

            // The device's animatable is referenced only once, so pairing again adds no second
            // reference; the addition is bundled as a command path followed by the added keys.
            if (FindReference(animatableKey) == null)
            {
                var referenceKey = AddReference(animatableKey, deviceAnimatable);
                bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "animatables") + "#Add");
                bundledCommands.Add(new AnimatableReferenceKey[] { referenceKey });
            }
        }

        public override void Dispose()
        {
        }
    }
}
