/*
 * Records a live actor's locomotion state, foot-lock flags, tracker data and the suit's
 * forward-direction correction into animation curves on a recording action. OnPrepareCache builds
 * each curve, registers it under the animatable path of the property it mirrors and keys the
 * current value at time zero; CreateTrackerCurves does the same for the six tracker curves and can
 * rebuild them on its own. While recording, OnRecordComponent appends one key per curve per frame,
 * and KeyFootLockCurves and KeyLocomotion key at a given time. OnRecordingFinished trims every
 * curve to the final duration, and OnFreeCache drops the cache's handles to all the curves.
 */
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Locomotion;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes;
using MessagePack;
using System;
using System.Diagnostics;

namespace Entities.Animation.Actions.LiveFrameCache
{
    /// <summary>
    /// Keeps its own handle to every curve it passes to the recording action and adds all later
    /// keys through those handles, so each curve field must be set by OnPrepareCache or
    /// CreateTrackerCurves before any key is added.
    /// </summary>
    public class SmartsuitProFrameCache : SensorHubFrameCache<SmartsuitProFrameToWorldUpdater, SmartsuitProComponent>
    {
        /// <summary>
        /// Live actor whose foot gait analyzer and locomotion component are read for every key; the
        /// constructor makes it non-null, and IgnoreMember keeps it out of MessagePack
        /// serialization.
        /// </summary>
        [IgnoreMember] private readonly NewtonComponent _liveNewton;
        /// <summary>
        /// Source of ForwardDirectionCorrection and of the entity whose AnimatableComponent gives
        /// the path for that curve.
        /// </summary>
        [IgnoreMember] private readonly SmartsuitProComponent _liveSmartsuitPro;

        /// <summary>
        /// Built with SmallByte and keyed from the foot analyzers' isLocked flags;
        /// OnRecordingFinished appends a final 0 key to both.
        /// </summary>
        [IgnoreMember] private FloatCurve _leftFootLockCurve = null;
        [IgnoreMember] private FloatCurve _rightFootLockCurve = null;

        /// <summary>
        /// One curve per axis: index 0, 1 and 2 hold X, Y and Z, matching the xyz labels used to
        /// build their paths.
        /// </summary>
        [IgnoreMember] private readonly FloatCurve[] _bodyPositionCurves = new FloatCurve[3];
        [IgnoreMember] private readonly FloatCurve[] _leftFootTargetPositionCurves = new FloatCurve[3];
        [IgnoreMember] private readonly FloatCurve[] _rightFootTargetPositionCurves = new FloatCurve[3];

        /// <summary>
        /// Both snap curves are created with a resize alignment of 1 instead of
        /// options.resizeAlignment.
        /// </summary>
        [IgnoreMember] private FloatCurve _snapSpacingCurve = null;
        [IgnoreMember] private FloatCurve _useSnapSpacingCurve = null;

        // Tracker curves
        [IgnoreMember] private FloatCurve _trackerBindingBoneCurve = null;
        /// <summary>
        /// Replaced as a set whenever CreateTrackerCurves runs and cleared together by
        /// FreeTrackerCurves.
        /// </summary>
        [IgnoreMember] private Vector3Curve _trackerPositionCurve = null;
        [IgnoreMember] private QuaternionCurve _trackerOrientationCurve = null;
        [IgnoreMember] private FloatCurve _trackerOrientationCorrection = null;
        [IgnoreMember] private FloatCurve _trackerConfidenceCurve = null;
        [IgnoreMember] private FloatCurve _trackerLevelConfidenceCurve = null;

        [IgnoreMember] private FloatCurve _smartsuitForwardDirectionCorrection = null;

        /// <summary>
        /// Set only by CreateTrackerCurves, which resets it to false each time it rebuilds the
        /// tracker curves.
        /// </summary>
        public bool AreTrackerCurvesSampled { get; private set; } = false;

        /// <summary>
        /// Both sources are required; a null for either one throws ArgumentNullException.
        /// </summary>
        public SmartsuitProFrameCache(NewtonComponent liveNewton, SmartsuitProComponent liveSSP)
        {
            _liveNewton = liveNewton ?? throw new ArgumentNullException("live actor is empty for a smartsuit recording cache");
            _liveSmartsuitPro = liveSSP ?? throw new ArgumentNullException("live smartsuit data is empty for a recording cache");
        }

        /// <summary>
        /// Calls the base first, then clears every curve handle, so KeyFootLockCurves and
        /// KeyLocomotion return early and OnRecordingFinished trims nothing until the cache is
        /// prepared again.
        /// </summary>
        protected override void OnFreeCache()
        {
            base.OnFreeCache();
            _leftFootLockCurve = null;
            _rightFootLockCurve = null;
            _snapSpacingCurve = null;
            _useSnapSpacingCurve = null;

            // The readonly arrays stay allocated and only their elements are nulled;
            // KeyLocomotion's null check on _bodyPositionCurves[0] depends on this.
            for (var i = 0; i < 3; i++)
            {
                _bodyPositionCurves[i] = null;
                _leftFootTargetPositionCurves[i] = null;
                _rightFootTargetPositionCurves[i] = null;
            }

            _smartsuitForwardDirectionCorrection = null;

            FreeTrackerCurves();
        }

        /// <summary>
        /// Builds and registers every curve, then seeds each one with the live value at time zero
        /// so a recording opens with the actor's current state; it returns true in every case.
        /// </summary>
        protected override bool OnPrepareCache(AddCurveToActionOptions options)
        {
            base.OnPrepareCache(options);
            var useSamplingCurves = false;

            AnimatablePath animationPath;
            var animatableComponent = _liveNewton.animatableComponent;

            animationPath = _liveNewton.footGaitAnalyzerComponent.GetLeftFootLockedPath(animatableComponent);
            // The curve is sized from options.numberOfAllocKeys and options.resizeAlignment;
            // SmallByte is used because the value is a lock flag.
            _leftFootLockCurve = FloatCurve.SmallByte(options.numberOfAllocKeys, true, options.resizeAlignment);
            // The path string is the curve's key in the recording action, filed under the action's
            // target reference key.
            options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, animationPath.ToString(), _leftFootLockCurve);

            animationPath = _liveNewton.footGaitAnalyzerComponent.GetRightFootLockedPath(animatableComponent);
            _rightFootLockCurve = FloatCurve.SmallByte(options.numberOfAllocKeys, true, options.resizeAlignment);
            options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, animationPath.ToString(), _rightFootLockCurve);

            // Limb Constraints
            {
                // snap spacing
                animationPath = animatableComponent.GetPathForPropertyInComponent(_liveNewton.locomotionComponent, nameof(LocomotionComponent.SnapSpacing));
                _snapSpacingCurve = FloatCurve.Small(options.numberOfAllocKeys, true, 1);
                options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, animationPath.ToString(), _snapSpacingCurve);

                // use snap spacing
                animationPath = animatableComponent.GetPathForPropertyInComponent(_liveNewton.locomotionComponent, nameof(LocomotionComponent.UseSnapSpacing));
                _useSnapSpacingCurve = FloatCurve.SmallByte(options.numberOfAllocKeys, true, 1);
                options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, animationPath.ToString(), _useSnapSpacingCurve);
            }


            // Gives the axis label for each loop index: i = 0 builds the X paths, 1 the Y paths
            // and 2 the Z paths, the same order used for the initial keys below.
            string[] xyz = "X,Y,Z".Split(',');
            for (var i = 0; i < 3; i++)
            {
                // body position
                animationPath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(_liveNewton.locomotionComponent, "bodyPosition", xyz[i]);
                if (useSamplingCurves)
                {
                    _bodyPositionCurves[i] = FloatCurve.Sampled(options.numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
                    _bodyPositionCurves[i].SetTimestampCurve(options.timestampCurve);
                }
                else
                {
                    // Compact curve sized like the foot-lock curves; the X, Y and Z curves of one
                    // position share these settings.
                    _bodyPositionCurves[i] = FloatCurve.Small(options.numberOfAllocKeys, true, options.resizeAlignment);
                }
                options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, animationPath.ToString(), _bodyPositionCurves[i]);

                // foot IK target position
                animationPath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(_liveNewton.locomotionComponent, "leftFootIKTargetPosition", xyz[i]);
                if (useSamplingCurves)
                {
                    _leftFootTargetPositionCurves[i] = FloatCurve.Sampled(options.numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
                    _leftFootTargetPositionCurves[i].SetTimestampCurve(options.timestampCurve);
                }
                else
                {
                    _leftFootTargetPositionCurves[i] = FloatCurve.Small(options.numberOfAllocKeys, true, options.resizeAlignment);
                }
                options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, animationPath.ToString(), _leftFootTargetPositionCurves[i]);

                animationPath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(_liveNewton.locomotionComponent, "rightFootIKTargetPosition", xyz[i]);
                if (useSamplingCurves)
                {
                    _rightFootTargetPositionCurves[i] = FloatCurve.Sampled(options.numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
                    _rightFootTargetPositionCurves[i].SetTimestampCurve(options.timestampCurve);
                }
                else
                {
                    _rightFootTargetPositionCurves[i] = FloatCurve.Small(options.numberOfAllocKeys, true, options.resizeAlignment);
                }
                options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, animationPath.ToString(), _rightFootTargetPositionCurves[i]);
            }


            // smartsuit
            var smartSuitMainEntity = _liveSmartsuitPro.entity.GetComponent<AnimatableComponent>();
            // Debug.Assert runs only in DEBUG builds; in other builds a missing component surfaces
            // as a NullReferenceException on the next line.
            Debug.Assert(smartSuitMainEntity != null, "[SmartsuitPro Cache] the internal smartsuit entities MUST have AnimatableComponent");
            animationPath = smartSuitMainEntity.GetPathForPropertyInComponent(_liveSmartsuitPro, nameof(SmartsuitProComponent.ForwardDirectionCorrection));
            _smartsuitForwardDirectionCorrection = FloatCurve.Small(options.numberOfAllocKeys, true, options.resizeAlignment);
            // The path is built from the suit entity's own AnimatableComponent, so this curve is
            // filed under the live action's target reference key rather than the actor's.
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, animationPath.ToString(), _smartsuitForwardDirectionCorrection);




            // locomotion - add initial keys
            var locomotionComponent = _liveNewton.locomotionComponent;
            // Time-zero keys give each curve a starting value; every later key comes from
            // OnRecordComponent or the Key methods.
            _leftFootLockCurve.AddKey(TimeLong.zero, _liveNewton.footGaitAnalyzerComponent.LeftFootAnalyzer.isLocked);
            _rightFootLockCurve.AddKey(TimeLong.zero, _liveNewton.footGaitAnalyzerComponent.RightFootAnalyzer.isLocked);
            _snapSpacingCurve.AddKey(TimeLong.zero, locomotionComponent.SnapSpacing);
            _useSnapSpacingCurve.AddKey(TimeLong.zero, locomotionComponent.UseSnapSpacing);
            _bodyPositionCurves[0].AddKey(TimeLong.zero, locomotionComponent.bodyPosition.X);
            _bodyPositionCurves[1].AddKey(TimeLong.zero, locomotionComponent.bodyPosition.Y);
            _bodyPositionCurves[2].AddKey(TimeLong.zero, locomotionComponent.bodyPosition.Z);
            _leftFootTargetPositionCurves[0].AddKey(TimeLong.zero, locomotionComponent.leftFootIKTargetPosition.X);
            _leftFootTargetPositionCurves[1].AddKey(TimeLong.zero, locomotionComponent.leftFootIKTargetPosition.Y);
            _leftFootTargetPositionCurves[2].AddKey(TimeLong.zero, locomotionComponent.leftFootIKTargetPosition.Z);
            _rightFootTargetPositionCurves[0].AddKey(TimeLong.zero, locomotionComponent.rightFootIKTargetPosition.X);
            _rightFootTargetPositionCurves[1].AddKey(TimeLong.zero, locomotionComponent.rightFootIKTargetPosition.Y);
            _rightFootTargetPositionCurves[2].AddKey(TimeLong.zero, locomotionComponent.rightFootIKTargetPosition.Z);

            // Tracker curves are built last through the same method that rebuilds them later,
            // which also seeds their time-zero keys.
            CreateTrackerCurves(options);

            return true;
        }

        /// <summary>
        /// Removes any curves already stored at the six tracker paths, adds new ones and points the
        /// tracker fields at them, so calling it again replaces the tracker curves instead of
        /// stacking duplicates.
        /// </summary>
        internal void CreateTrackerCurves(AddCurveToActionOptions options)
        {
            var animatableComponent = _liveNewton.animatableComponent;
            var locomotionComponent = _liveNewton.locomotionComponent;

            bool useSamplingCurves = locomotionComponent.HasTrackerAttached();

            bool preAllocSampCurve = useSamplingCurves;
            // With a tracker attached the curves get options.numberOfAllocKeys keys and
            // options.resizeAlignment; with none attached both values drop to 1, so an actor with
            // no tracker gets minimal curves.
            int numberOfAllocKeys = useSamplingCurves || preAllocSampCurve ? options.numberOfAllocKeys : 1;
            int resizingAlignment = preAllocSampCurve ? options.resizeAlignment : 1;
            AreTrackerCurvesSampled = false;

            // The order of these six names fixes the order of trackerPaths, of the curves in
            // trackerCurves and of the casts below; all three must change together.
            var trackerPaths = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyNames(locomotionComponent, new[] { "trackerBindingBone", "trackerPosition", "trackerOrientation", "TrackerOrientationCorrection", "TrackerConfidence", "TrackerLevelConfidence" });
            IAnimationCurve[] trackerCurves;
            if (AreTrackerCurvesSampled)
            {
                trackerCurves = new IAnimationCurve[]
                {
                    FloatCurve.SmallByte(numberOfAllocKeys, true, resizingAlignment),
                    Vector3Curve.Sampled(numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, resizingAlignment),
                    QuaternionCurve.Sampled(numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, resizingAlignment),
                    FloatCurve.Sampled(numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, resizingAlignment),
                    FloatCurve.Sampled(numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, resizingAlignment),
                    FloatCurve.Sampled(numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, resizingAlignment),
                };
            }
            else
            {
                // Curve types by index: a byte curve for the binding bone, a Vector3 curve for
                // position, a quaternion curve for orientation and float curves for the
                // orientation correction and the two confidence values.
                trackerCurves = new IAnimationCurve[]
                {
                    FloatCurve.SmallByte(numberOfAllocKeys, true, resizingAlignment),
                    Vector3Curve.Small(numberOfAllocKeys, true, resizingAlignment),
                    QuaternionCurve.Small(numberOfAllocKeys, true, resizingAlignment),
                    FloatCurve.Small(numberOfAllocKeys, true, resizingAlignment),
                    FloatCurve.Small(numberOfAllocKeys, true, resizingAlignment),
                    FloatCurve.Small(numberOfAllocKeys, true, resizingAlignment),
                };
            }

            // Removing first keeps each tracker path tied to exactly one curve when this method
            // runs more than once on one recording action.
            options.recordingAction.RemoveFCurves(options.recordingAction.targetReferenceKey, trackerPaths);
            options.recordingAction.AddFCurves(options.recordingAction.targetReferenceKey, trackerPaths, trackerCurves);

            // extract the new curves
            var bindingBoneCurve = (FloatCurve)trackerCurves[0];
            // Each cast assumes the index order built above; a curve of another type at an index
            // throws InvalidCastException.
            var positionCurve = (Vector3Curve)trackerCurves[1];
            var orientationCurve = (QuaternionCurve)trackerCurves[2];
            var orientationCorrectionCurve = (FloatCurve)trackerCurves[3];
            var confidenceCurve = (FloatCurve)trackerCurves[4];
            var levelConfidenceCurve = (FloatCurve)trackerCurves[5];

            // set the new curves
            _trackerBindingBoneCurve = bindingBoneCurve;
            _trackerPositionCurve = positionCurve;
            _trackerOrientationCurve = orientationCurve;
            _trackerOrientationCorrection = orientationCorrectionCurve;
            _trackerConfidenceCurve = confidenceCurve;
            _trackerLevelConfidenceCurve = levelConfidenceCurve;

            // add initial keys
            _trackerBindingBoneCurve.AddKey(TimeLong.zero, (float)locomotionComponent.trackerBindingBone);
            _trackerPositionCurve.AddKey(TimeLong.zero, locomotionComponent.trackerPosition);
            _trackerOrientationCurve.AddKey(TimeLong.zero, locomotionComponent.trackerOrientation);
            _trackerOrientationCorrection.AddKey(TimeLong.zero, locomotionComponent.TrackerOrientationCorrection);
            _trackerConfidenceCurve.AddKey(TimeLong.zero, locomotionComponent.TrackerConfidence);
            _trackerLevelConfidenceCurve.AddKey(TimeLong.zero, locomotionComponent.TrackerLevelConfidence);
        }

        /// <summary>
        /// Clears only this cache's handles; the curves themselves stay registered on the recording
        /// action.
        /// </summary>
        private void FreeTrackerCurves()
        {
            _trackerBindingBoneCurve = null;
            _trackerPositionCurve = null;
            _trackerOrientationCurve = null;
            _trackerConfidenceCurve = null;
            _trackerOrientationCorrection = null;
            _trackerLevelConfidenceCurve = null;
        }

        /// <summary>
        /// Adds one key per curve for the given frame, reading the live actor and suit. Requires
        /// OnPrepareCache to have filled every curve field, as nothing here checks for null. The
        /// key reducer is on for the foot-lock, snap, tracker and suit curves and skipped for the
        /// nine position curves.
        /// </summary>
        protected override void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex)
        {
            base.OnRecordComponent(syncedRootEntity, timeStamp, timeStampIndex);
            var locomotion = _liveNewton.locomotionComponent;

            // The frame's time and index are shared by every key below; only skipKeyReducer is
            // switched between groups.
            FCurveUtils.AddKeyOptions addKeyOptions = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, false);
            addKeyOptions.skipKeyReducer = false;
            FCurveUtils.AddKeyEx(_leftFootLockCurve, _liveNewton.footGaitAnalyzerComponent.LeftFootAnalyzer.isLocked, addKeyOptions);
            FCurveUtils.AddKeyEx(_rightFootLockCurve, _liveNewton.footGaitAnalyzerComponent.RightFootAnalyzer.isLocked, addKeyOptions);
            FCurveUtils.AddKeyEx(_snapSpacingCurve, locomotion.SnapSpacing, addKeyOptions);
            FCurveUtils.AddKeyEx(_useSnapSpacingCurve, locomotion.UseSnapSpacing, addKeyOptions);

            // With the reducer skipped, each frame adds a key to every body and foot IK target
            // axis curve.
            addKeyOptions.skipKeyReducer = true;
            FCurveUtils.AddKeyEx(_bodyPositionCurves[0], locomotion.bodyPosition.X, addKeyOptions);
            FCurveUtils.AddKeyEx(_bodyPositionCurves[1], locomotion.bodyPosition.Y, addKeyOptions);
            FCurveUtils.AddKeyEx(_bodyPositionCurves[2], locomotion.bodyPosition.Z, addKeyOptions);
            FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[0], locomotion.leftFootIKTargetPosition.X, addKeyOptions);
            FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[1], locomotion.leftFootIKTargetPosition.Y, addKeyOptions);
            FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[2], locomotion.leftFootIKTargetPosition.Z, addKeyOptions);
            FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[0], locomotion.rightFootIKTargetPosition.X, addKeyOptions);
            FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[1], locomotion.rightFootIKTargetPosition.Y, addKeyOptions);
            FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[2], locomotion.rightFootIKTargetPosition.Z, addKeyOptions);

            // The reducer is switched back on for the tracker curves and the suit correction.
            addKeyOptions.skipKeyReducer = false;
            FCurveUtils.AddKeyEx(_trackerBindingBoneCurve, (float)locomotion.trackerBindingBone, addKeyOptions);
            FCurveUtils.AddKeyEx(_trackerPositionCurve, locomotion.trackerPosition, addKeyOptions);
            FCurveUtils.AddKeyEx(_trackerBindingBoneCurve, (float)locomotion.trackerBindingBone, addKeyOptions);
            FCurveUtils.AddKeyEx(_trackerOrientationCurve, locomotion.trackerOrientation, addKeyOptions);
            FCurveUtils.AddKeyEx(_trackerConfidenceCurve, locomotion.TrackerConfidence, addKeyOptions);
            FCurveUtils.AddKeyEx(_trackerLevelConfidenceCurve, locomotion.TrackerLevelConfidence, addKeyOptions);
            FCurveUtils.AddKeyEx(_trackerOrientationCorrection, locomotion.TrackerOrientationCorrection, addKeyOptions);

            // The suit correction is keyed with the same options as the tracker group, reducer
            // included.
            FCurveUtils.AddKeyEx(_smartsuitForwardDirectionCorrection, _liveSmartsuitPro.ForwardDirectionCorrection, addKeyOptions);
        }

        /// <summary>
        /// Keys both foot-lock flags from the given component at one time; negative times are
        /// clamped, so a time of -5 keys at 0. It does nothing unless both foot-lock curves exist,
        /// which is only between OnPrepareCache and OnFreeCache.
        /// </summary>
        public void KeyFootLockCurves(TimeLong time, NewtonComponent newtonComponent, bool useConstKeyReducer)
        {
            if (_leftFootLockCurve == null || _rightFootLockCurve == null) return;
            var atTime = TimeLong.Max(TimeLong.zero, time);
            FCurveUtils.AddBoolCurveKey(_leftFootLockCurve, atTime, newtonComponent.footGaitAnalyzerComponent.LeftFootAnalyzer.isLocked, useConstKeyReducer);
            // useConstKeyReducer is passed on to AddBoolCurveKey for both feet.
            FCurveUtils.AddBoolCurveKey(_rightFootLockCurve, atTime, newtonComponent.footGaitAnalyzerComponent.RightFootAnalyzer.isLocked, useConstKeyReducer);
        }

        /// <summary>
        /// Keys every position, tracker and suit curve from the given component at one clamped
        /// time. Only _bodyPositionCurves[0] is checked because OnPrepareCache builds these curves
        /// together and OnFreeCache clears them together.
        /// </summary>
        public void KeyLocomotion(TimeLong time, NewtonComponent newtonComponent, bool useConstKeyReducer)
        {
            if (_bodyPositionCurves[0] == null) return;
            var atTime = TimeLong.Max(TimeLong.zero, time);
            var locomotion = newtonComponent.locomotionComponent;
            // The key index is fixed at 0, and the third argument is the inverse of
            // useConstKeyReducer: passing true gives false.
            var keyOptions = new FCurveUtils.AddKeyOptions(atTime, 0, !useConstKeyReducer);

            FCurveUtils.AddKeyEx(_bodyPositionCurves[0], locomotion.bodyPosition.X, keyOptions);
            FCurveUtils.AddKeyEx(_bodyPositionCurves[1], locomotion.bodyPosition.Y, keyOptions);
            FCurveUtils.AddKeyEx(_bodyPositionCurves[2], locomotion.bodyPosition.Z, keyOptions);
            FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[0], locomotion.leftFootIKTargetPosition.X, keyOptions);
            FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[1], locomotion.leftFootIKTargetPosition.Y, keyOptions);
            FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[2], locomotion.leftFootIKTargetPosition.Z, keyOptions);
            FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[0], locomotion.rightFootIKTargetPosition.X, keyOptions);
            FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[1], locomotion.rightFootIKTargetPosition.Y, keyOptions);
            FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[2], locomotion.rightFootIKTargetPosition.Z, keyOptions);

            FCurveUtils.AddKeyEx(_trackerBindingBoneCurve, (float)locomotion.trackerBindingBone, keyOptions);
            FCurveUtils.AddKeyEx(_trackerPositionCurve, locomotion.trackerPosition, keyOptions);
            FCurveUtils.AddKeyEx(_trackerOrientationCurve, locomotion.trackerOrientation, keyOptions);
            FCurveUtils.AddKeyEx(_trackerConfidenceCurve, locomotion.TrackerConfidence, keyOptions);
            FCurveUtils.AddKeyEx(_trackerLevelConfidenceCurve, locomotion.TrackerLevelConfidence, keyOptions);
            FCurveUtils.AddKeyEx(_trackerOrientationCorrection, locomotion.TrackerOrientationCorrection, keyOptions);

            FCurveUtils.AddKeyEx(_smartsuitForwardDirectionCorrection, _liveSmartsuitPro.ForwardDirectionCorrection, keyOptions);
        }

        /// <summary>
        /// Trims every curve that still exists back to the recording duration; curves that are
        /// null, as after OnFreeCache, are skipped.
        /// </summary>
        protected override void OnRecordingFinished(TimeLong recordingDuration)
        {
            base.OnRecordingFinished(recordingDuration);
            // The foot-lock curves are handled only as a pair, since both are built and cleared
            // together.
            if (_leftFootLockCurve != null && _rightFootLockCurve != null)
            {
                _leftFootLockCurve.TrimEnd(recordingDuration);
                _rightFootLockCurve.TrimEnd(recordingDuration);
                // Trimming first lets these 0 keys become the last keys of both curves, so both
                // feet end the recording unlocked.
                _leftFootLockCurve.AddKey(recordingDuration, 0f);
                _rightFootLockCurve.AddKey(recordingDuration, 0f);
            }

            // Same axis order as in OnPrepareCache; each element is checked on its own.
            for (var i = 0; i < 3; i++)
            {
                _bodyPositionCurves[i]?.TrimEnd(recordingDuration);
                _leftFootTargetPositionCurves[i]?.TrimEnd(recordingDuration);
                _rightFootTargetPositionCurves[i]?.TrimEnd(recordingDuration);
            }
            _trackerBindingBoneCurve?.TrimEnd(recordingDuration);
            _trackerPositionCurve?.TrimEnd(recordingDuration);
            _trackerOrientationCurve?.TrimEnd(recordingDuration);
            _trackerConfidenceCurve?.TrimEnd(recordingDuration);
            _trackerLevelConfidenceCurve?.TrimEnd(recordingDuration);
            _trackerOrientationCorrection?.TrimEnd(recordingDuration);

            // The suit correction is trimmed like the tracker curves, with no closing key added.
            _smartsuitForwardDirectionCorrection?.TrimEnd(recordingDuration);
        }
    }
}
