/*
 * Connects a face capture device to a live action that records through a FaceCaptureFrameCache.
 * PrepareRecordingFrameCacheInternal, which the base runs under frameCacheSync, builds a fresh
 * recordingAction with a "FaceCaptureKey" reference and a cache prepared from the target entity's
 * AnimatableComponent and FaceCaptureComponent at a samplingRate of 60.0. InitializeConstraints
 * only adds an unwired FaceCaptureConstraint. CheckConstraintsOnPair finds it, points its target
 * at the paired NewtonComponent and its source at the device component, and records each change as
 * a bundled command.
 */
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Exceptions;
using Entities.Helper;
using Entities.Persistence;
using MessagePack;
using Serilog;
using System.Collections.Generic;

namespace Entities.Animation.Actions.LiveActions
{
    [MessagePackObject(false)]
    public class FaceCaptureLiveAction : BaseLiveAction, IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// False makes the base DirectDataAssignment skip this action on timeline seeks.
        /// </summary>
        [IgnoreMember]
        public override bool HasDirectDataAssignment => false;

        /// <summary>
        /// The product ID comes from the caller; only deserialized data carrying zero falls back to
        /// the fixed face capture ID.
        /// </summary>
        public FaceCaptureLiveAction(string name, string deviceID, int pluginID) : base(
            name, deviceID,
            pluginID)
        {
        }


        public void OnBeforeSerialize()
        {
        }


        /// <summary>
        /// Zero means the stored action had no product ID, so the face capture ID is filled in.
        /// </summary>
        public void OnAfterDeserialize()
        {
            if (ProductID == 0)
            {
                ProductID = -462091950;
            }
        }

        protected override void PrepareRecordingFrameCacheInternal()
        {
            // Without a target entity no cache is built, so IsRecordingCacheReady stays false.
            if (liveTargetReference.component?.entity == null)
                return;
            
            // A new recordingAction and cache replace any earlier ones each time this runs,
            // including the forced rebuild that PostStopRecording starts.
            CreateRecordingAction();
            // The reference is added with no animatable attached.
            recordingAction.AddReference("FaceCaptureKey", null);

            this.recordingFrameCache = new FaceCaptureFrameCache();
            // If preparing fails, FreeRecordingFrameCache takes frameCacheSync again on the same
            // thread, which C# locks allow, and clears recordingAction.
            var option = new AddCurveToActionOptions
            {
                animatableComponent = liveTargetReference.component.entity.GetComponent<AnimatableComponent>(),
                liveAction = this,
                recordingAction = this.recordingAction,
                component = liveTargetReference.component.entity.GetComponent<FaceCaptureComponent>(),
                samplingRate = 60.0
            };

            // A failed prepare is rolled back so no half-built cache reports ready.
            if (!recordingFrameCache.TryPrepareRecordingCurvesCache(option))
                FreeRecordingFrameCache();
        }

        /// <summary>
        /// animatableKey and liveInputComponent are not read; the constraint is added without
        /// paths, which CheckConstraintsOnPair fills in during pairing.
        /// </summary>
        public override void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent,
                                                   List<object> bundledCommands = null)
        {
            FaceCaptureConstraint constraint = new FaceCaptureConstraint();
            AddConstraint(constraint);

            if (bundledCommands != null)
            {
                // Two entries form one command: the constraints target path with "#Add", then an
                // array holding the new constraint.
                bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "constraints",
                                                                                         "containers") + "#Add");
                bundledCommands.Add(new FaceCaptureConstraint[]{constraint});
            }
        }

        public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2,
                                                    BaseClip clip, BaseLiveInputComponent liveInputComponent,
                                                    NewtonComponent newtonComponent,
                                                    List<object> bundledCommands)
        {
            FaceCaptureConstraint constraint =
                FindConstraint(
                    (x) => x is FaceCaptureConstraint
                ) as FaceCaptureConstraint;

            // The device's own AnimatableComponent supplies the path to liveInputComponent that
            // becomes the face source.
            var deviceAnimatable = liveInputComponent.entity.GetComponent<AnimatableComponent>();

            // deviceAnimatable is read before this check, so a null liveInputComponent throws
            // first.
            if (constraint == null)
                throw new PairInputDeviceException("face input constraint is not found");

            // The first layer of the clip that uses this action is handed to each bundling call
            // together with the clip.
            BaseLayer layer = clip.GetFirstLayerUsingAction(this);

            // Each value is both set and bundled as a command; the direct SetPath calls below set
            // the same paths again.
            BundleCommandsHelper
                .TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                                                "constrainedComponent", "animatableKey",
                                                MAIN_TARGET_REFERENCE_KEY, bundledCommands);

            // newtonComponent is dereferenced here, so pairing needs a paired NewtonComponent with
            // its animatableComponent set.
            BundleCommandsHelper
                .TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                                                "constrainedComponent", "componentPath",
                                                newtonComponent.animatableComponent.GetPathForComponent(newtonComponent), bundledCommands);

            BundleCommandsHelper
                .TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                                                "faceCaptureSource", "animatableKey",
                                                animatableKey, bundledCommands);

            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                                                "faceCaptureSource", "componentPath",
                                                deviceAnimatable.GetPathForComponent(liveInputComponent), 
                                                bundledCommands);

            constraint.constrainedComponent.SetPath(MAIN_TARGET_REFERENCE_KEY,
                                                    newtonComponent.animatableComponent.GetPathForComponent(newtonComponent));

            constraint.faceCaptureSource.SetPath(animatableKey, deviceAnimatable.GetPathForComponent(liveInputComponent));

            // The device reference is added only once; bundledCommands must not be null on this
            // path.
            if (FindReference(animatableKey) == null)
            {
                // AddReference returns the key that is then bundled as an "#Add" on the
                // animatables path, so replaying the commands adds the same reference.
                var referenceKey = AddReference(animatableKey, deviceAnimatable);
                bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "animatables") + "#Add");
                bundledCommands.Add(new AnimatableReferenceKey[]{referenceKey});
            }
        }

        public override void Dispose()
        {
        }
    }
}
