/*
 * Drives a CoilPro live action whose recording goes straight into this action's own curves instead
 * of into a frame cache. StartRecording first runs the base start and then clones this action's
 * curves into recordingAction. ApplyRecordedActionIntoANewLayerAction copies constraints,
 * animatables and curves from this action itself, then removes the InputControlWeight curve from
 * the new layer action. InitializeConstraints creates an inactive SmartglovesCoilProConstraint,
 * and CheckConstraintsOnPair later re-points the same four paths on it; both take the constrained
 * key from animatables[0]. GetOrCreateCustomHeightCurves lazily adds three curves under the
 * "*CoilPro*" key and hands them back together.
 */
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Exceptions;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes;
using MessagePack;
using Jalvorix.Configuration;
using Serilog;
using System;
using System.Collections.Generic;

namespace Entities.Animation.Actions.LiveActions
{
    [MessagePackObject(false)]
    public class CoilProLiveAction : BaseLiveAction, IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// False makes the base DirectDataAssignment return without playing constraints, so
        /// timeline seeks apply no live data from this action.
        /// </summary>
        [IgnoreMember]
        public override bool HasDirectDataAssignment => false;

        /// <summary>
        /// Each packet goes through the base check, which only acts while the receiver is not yet
        /// live: it then asks the assigned state poller, or fires the live-state event itself.
        /// </summary>
        public void NotifyPacketReceived()
        {
            OnUpdateFromLatestLiveFrame();
        }


        /// <summary>
        /// Plays this action's own curves at time zero onto the entity's animatable under the
        /// "*CoilPro*" key.
        /// </summary>
        public void PlaybackCurvesFor(CoilProComponent coilProComponent)
        {
            // Without an AnimatableComponent on the entity nothing is played; with one, replace
            // blending means the curve values at time zero overwrite the current values instead of
            // mixing with them.
            if (coilProComponent.entity.TryGetComponent(out AnimatableComponent animatable))
            {
                // Play sequence via animatable
                PlayCurvesPass(Time.zero, BlendMethod.replace, new AnimatableReference("*CoilPro*", animatable));
            }
        }

        /// <summary>
        /// Always true: recording goes straight into this action's curves, so there is no timestamp
        /// curve to check.
        /// </summary>
        public override bool IsRecordedActionNotEmpty() => true;

        public override bool StartRecording(TimeLong timeStamp)
        {
            // Start fails as soon as the base start fails, before any curve is cloned; the base
            // returns true only with recordingAction set, so the clone below then runs.
            if (!base.StartRecording(timeStamp))
                return false;

            // Recorded using CloneFCurve now
            recordingAction?.CloneFCurves(this);
            return true;
        }

        public override void ApplyRecordedActionIntoANewLayerAction(ActorClip actorClip,
                                                                    BaseTimeActionLayer layer,
                                                                    TimeAction newLayerAction,
                                                                    TimeLong recordingLength)
        {
            // Constraints, animatables and curves come from this action, not from recordingAction.
            newLayerAction.CloneConstraints(this);
            newLayerAction.CloneAnimatables(this);
            // Copies rather than migrates, so this action keeps its curves for the next take;
            // recordingLength is passed on to CopyCurves.
            newLayerAction.CopyCurves(this.fCurves, recordingLength);

            // Now not merge InputControlWeight with live
            if (layer.TryGetMainTargetEntityComponent(out AnimatableComponent animatable) &&
                layer.TryGetMainTargetEntityComponent(out KinematicModelComponent kinematicModelComponent ))
            {
                // Both components must sit on the layer's main target entity; the weight curve is
                // found by property name within the KinematicModelComponent.
                var controlWeightPath = animatable.GetPathForAnimationAttributeInComponentByPropertyName(kinematicModelComponent, "InputControlWeight");
                // The curve is removed only if the copy produced one under the main target key, so
                // a layer without it is left as copied.
                if (newLayerAction.TryGetFCurve(MAIN_TARGET_REFERENCE_KEY, controlWeightPath.ToString(), out var foundCurve))
                {
                    newLayerAction.RemoveFCurve(MAIN_TARGET_REFERENCE_KEY, controlWeightPath.ToString());
                }
            }
        }

        /// <summary>
        /// Fixed product ID; OnAfterDeserialize restores the same value when stored data carries
        /// zero.
        /// </summary>
        public CoilProLiveAction(string name, string deviceID) : base(name, deviceID,-1896110854)
        {
        }


        public void OnBeforeSerialize()
        {
        }


        public void OnAfterDeserialize()
        {
            // Zero means the stored action had no product ID, so the type's fixed ID is filled in.
            if (ProductID == 0)
            {
                ProductID = -1896110854;
            }
        }


        public override void Dispose()
        {
        }

        public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2,
                                                    BaseClip clip, BaseLiveInputComponent liveInputComponent,
                                                    NewtonComponent newtonComponent,
                                                    List<object> bundledCommands)
        {
            // Re-points an existing constraint rather than creating one, so InitializeConstraints
            // must have run first; otherwise PairInputDeviceException is thrown before any path
            // changes.
            SmartglovesCoilProConstraint constraint =
                FindConstraint(
                    (x) => x is SmartglovesCoilProConstraint
                ) as SmartglovesCoilProConstraint;

            if (constraint == null)
                throw new PairInputDeviceException("Live Action constraints are not ready for pairing");

            var glovePath = AnimatableComponent.GetPathForComponentOfType(typeof(SmartglovesComponent));
            var newtonComponentPath = AnimatableComponent.GetPathForComponentOfType(typeof(NewtonComponent));
            var coilProPath = AnimatableComponent.GetPathForComponentOfType(typeof(CoilProComponent));

            // Uses animatables[0] and ignores animatableKey, so at least one animatable must
            // already exist.
            constraint.constrainedComponent.SetPath(animatables[0].GetKey(), newtonComponentPath);
            // The glove and CoilPro sources use fixed reference keys, not animatableKey or
            // animatableKey2, so pairing never changes which keys they read from.
            constraint.smartgloveLeftSource.SetPath("*LeftGlove*", glovePath);
            constraint.smartgloveRightSource.SetPath("*RightGlove*", glovePath);
            constraint.coilProSource.SetPath("*CoilPro*", coilProPath);
        }

        public override void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent,
                                                   List<object> bundledCommands)
        {
            // animatableKey and liveInputComponent are not read; the same four paths as in pairing
            // are set here, so a later CheckConstraintsOnPair rewrites them from the same sources.
            SmartglovesCoilProConstraint constraint =
                new SmartglovesCoilProConstraint()
                {
                    isConstraintActive = false // should be played after main (it will not apply without active main constraint)
                };

            // When the flag is absent it defaults to true, so the constraint applies within its
            // layer immediately.
            if(SettingsManager.Current.GetValue("FeatureFlags.AllowCoilProTreadmill", true))
                constraint.ApplyInLayerImmediately = true;

            // The constraint is added before its paths are set; the SetPath calls below act on the
            // same instance, so the stored constraint ends up wired.
            AddConstraint(constraint);

            var glovePath = AnimatableComponent.GetPathForComponentOfType(typeof(SmartglovesComponent));
            var newtonComponentPath = AnimatableComponent.GetPathForComponentOfType(typeof(NewtonComponent));
            var coilProPath = AnimatableComponent.GetPathForComponentOfType(typeof(CoilProComponent));

            // animatables[0] is read here too, so InitializeConstraints also needs at least one
            // animatable already on the action.
            constraint.constrainedComponent.SetPath(animatables[0].GetKey(), newtonComponentPath);
            constraint.smartgloveLeftSource.SetPath("*LeftGlove*", glovePath);
            constraint.smartgloveRightSource.SetPath("*RightGlove*", glovePath);
            constraint.coilProSource.SetPath("*CoilPro*", coilProPath);

            // With a null list the constraint is still added and wired; only no replayable command
            // is recorded.
            if (bundledCommands != null)
            {
                var method = ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "constraints",
                                                                                   "containers");

                // Bundled as an "#Add" path followed by the array of constraints to add, so it can
                // be replayed as a property command.
                bundledCommands.AddRange(new object[]
                                         {
                                             method + "#Add",
                                             new SmartglovesCoilProConstraint[]
                                             {
                                                 constraint
                                             }
                                         });
            }
        }

        /// <summary>
        /// Builds nothing, so no code in this class creates recordingAction or recordingFrameCache.
        /// </summary>
        protected override void PrepareRecordingFrameCacheInternal()
        {
        }

        /// <summary>
        /// Each curve is created with a single key only when missing, so repeat calls return the
        /// same curves.
        /// </summary>
        internal CustomHeightCurves GetOrCreateCustomHeightCurves()
        {
            // Path for the CustomHeight property on CoilProComponent; the variable is rebuilt for
            // each property below and used both as the lookup and as the add key.
            string path = AnimatableAnimationTargetPath.BuildPathForAnimationTarget(typeof(CoilProComponent),
                                                                                    "CustomHeight", null);
            if (!TryGetFCurve("*CoilPro*", path, out IAnimationCurve customHeightCurve))
            {
                customHeightCurve = FloatCurve.Small(1, false);
                AddFCurve("*CoilPro*", path, customHeightCurve);
            }

            path = AnimatableAnimationTargetPath.BuildPathForAnimationTarget(typeof(CoilProComponent),
                                                                             "UseCustomHeight", null);
            if (!TryGetFCurve("*CoilPro*", path, out IAnimationCurve useCustomHeight))
            {
                // The UseCustomHeight flag gets a SmallByte curve, while both height values use
                // Small float curves.
                useCustomHeight = FloatCurve.SmallByte(1, false);
                AddFCurve("*CoilPro*", path, useCustomHeight);
            }

            path = AnimatableAnimationTargetPath.BuildPathForAnimationTarget(typeof(CoilProComponent),
                                                                             "CalibratedHeight", null);
            if (!TryGetFCurve("*CoilPro*", path, out IAnimationCurve calibratedHeightCurve))
            {
                calibratedHeightCurve = FloatCurve.Small(1, false);
                AddFCurve("*CoilPro*", path, calibratedHeightCurve);
            }

            // The use flag comes first, then the custom and calibrated heights, matching the
            // constructor's parameters rather than the lookup order above.
            return new CustomHeightCurves(useCustomHeight, customHeightCurve, calibratedHeightCurve);
        }
        
        /// <summary>
        /// Groups the three curve objects that were found or passed to AddFCurve, so a caller
        /// reaches this action's height curves without rebuilding their paths.
        /// </summary>
        internal class CustomHeightCurves
        {
            public IAnimationCurve UseCustomHeightCurve { get; private set; }
            public IAnimationCurve CustomHeightCurve { get; private set; }
            public IAnimationCurve CalibratedHeightCurve { get; private set; }

            public CustomHeightCurves(IAnimationCurve useCustomHeightCurve,
                                      IAnimationCurve customHeightCurve, 
                                      IAnimationCurve calibratedHeightCurve)
            {
                UseCustomHeightCurve = useCustomHeightCurve;
                CustomHeightCurve = customHeightCurve;
                CalibratedHeightCurve = calibratedHeightCurve;
            }
        }

    }
}
