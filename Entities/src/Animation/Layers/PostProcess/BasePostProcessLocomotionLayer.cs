/*
 * Re-simulates a locomotion layer on cloned entities frame by frame and keeps snapshots of the
 * simulation state, one per second of clip time, so a later run can resume from the last valid
 * snapshot instead of frame 0. The first snapshot is the initial runtime data given at
 * construction, and a change range drops every snapshot from the changed second onward.
 * RunMainPostProcessLoop sets up a run in PendingStart. In Started, each call plays the locomotion
 * curves and constraints for one frame and stores a snapshot whenever a new second is reached. A
 * pass may end early when processing runs far ahead of the timeline. Subclasses supply the
 * snapshot type and the start, frame, end and interrupt hooks.
 */
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Locomotion;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Persistence;
using EntityMathematics;
using EntityTypes;
using MessagePack;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Entities.Animation.Layers.PostProcess
{
    /// <summary>
    /// Serialized with property names as keys, so subclasses can add properties without index
    /// attributes.
    /// </summary>
    [MessagePackObject(true)]
    public abstract class BaseRuntimeData
    {
        /// <summary>
        /// localTime is compared with the earliest source start to decide whether a trimmed
        /// snapshot still applies.
        /// </summary>
        public float currentTime { get; set; }
        public float localTime { get; set; }
    }


    public abstract class BasePostProcessLocomotionLayer<RuntimeData> : BasePostProcessLayer where RuntimeData : BaseRuntimeData, new()
    {

        #region Public

        public readonly TimeActionInstanceLayer locomotionLayer;

        /// <summary>
        /// Seconds of clip time between snapshots; snapshot k holds the state at k seconds.
        /// </summary>
        private const float CONTROL_POINT_DURATION = 1f;
        #endregion
        internal override LayerPass layerPass => LayerPass.FIRST;

        private TimeLong _timelineTime = TimeLong.zero;
        private TimeLong _prevTimelineTime;
        private TimeLong _lastUpdateTimelineTime;
        private long _lastUpdateSystemTime;
        private bool _isPlaying = false;


        /// <summary>
        /// When false, the first snapshot is replaced on every refresh and runs start from time
        /// zero.
        /// </summary>
        protected bool _SupportControlPoint = true;
        /// <summary>
        /// When false, runs start at frame 0 with the initial runtime data, though snapshots are
        /// still recorded.
        /// </summary>
        protected abstract bool canStartPostProcessFromControlPoint { get; }

        private RuntimeData _initialRuntimeData = default(RuntimeData);
        private RuntimeData _trimmedRuntimeData = default(RuntimeData);
        /// <summary>
        /// Index 0 holds the starting state; each later index holds the state captured when
        /// processing first reached that second.
        /// </summary>
        private readonly List<RuntimeData> _controlPoints = new List<RuntimeData>();

        /// <summary>
        /// Fills the first snapshot slot right away from runtimeData, so a non-null argument gives
        /// the loop something to start from.
        /// </summary>
        protected BasePostProcessLocomotionLayer(ILogger logger, IPostProcessable constraint, AnimationClip parentClip, BaseLayer sourceLocomotionLayer, RuntimeData runtimeData) : base(logger, constraint, parentClip, sourceLocomotionLayer)
        {
            locomotionLayer = sourceLocomotionLayer as TimeActionInstanceLayer;

            _controlPoints.Clear();
            _initialRuntimeData = runtimeData;
            UpdateFirstControlPoint();

        }

        protected RuntimeData GetInitialRuntimeData() => _initialRuntimeData;

        public static RuntimeData NewRuntimeData() => new RuntimeData();

        /// <summary>
        /// Returns the longest source span; end holds whatever the source lookups last wrote, and
        /// the loop below uses that end value as its end time.
        /// </summary>
        protected override TimeLong CalculateDuration(out TimeLong start, out TimeLong end)
        {
            start = TimeLong.zero;
            end = TimeLong.zero;

            TimeLong longestDuration = TimeLong.zero;
            foreach (BaseLayer source in _sourceLayers)
            {
                if ((source as TimeActionInstanceLayer).GetTimeTransformStartEnd(ref start, ref end))
                {
                    longestDuration = TimeLong.Max(longestDuration, end - start);
                }
            }
            return longestDuration;
        }
        public void SetInitialRuntimeData(RuntimeData data)
        {
            _initialRuntimeData = data;
        }

        /// <summary>
        /// Finds the earliest start among the sources; a trimmed snapshot is used only while its
        /// localTime equals that start, otherwise it is dropped and the initial data is returned.
        /// </summary>
        private RuntimeData GetFirstControlPoint()
        {

            Time firstStartTime = Time.zero;
            Time firstDuration = Time.zero;
            Time firstStart = Time.maxValue;

            foreach (BaseLayer source in _sourceLayers)
            {
                if ((source as TimeActionInstanceLayer).GetTimeTransformStartEnd(ref firstStartTime, ref firstDuration))
                {
                    firstStart = firstStart == Time.maxValue ? firstStartTime : TimeHelper.Min(firstStart, firstStartTime);
                }
            }

            if (_trimmedRuntimeData != null && firstStart == _trimmedRuntimeData.localTime)
            {
                return _trimmedRuntimeData;
            }
            else
            {
                _trimmedRuntimeData = null;
                return _initialRuntimeData;
            }
           
        }

        /// <summary>
        /// Resets the snapshot list to just the first snapshot when the list is empty, its first
        /// slot is null or snapshots are off; returns true only when it did so, which ChangeRequest
        /// treats as needing a full re-run.
        /// </summary>
        private bool UpdateFirstControlPoint()
        {
            RuntimeData firstControlPoint = GetFirstControlPoint();
            if ((_controlPoints.Count == 0 || _controlPoints[0] == null || !_SupportControlPoint) && firstControlPoint != null)
            {
                _controlPoints.Clear();
                _controlPoints.Add(firstControlPoint);
                return true;
            }
            return false;
        }

        #region Abstract

        /// <summary>
        /// Called when a new second is reached and on the last frame; the returned object is
        /// appended as the next snapshot.
        /// </summary>
        protected abstract RuntimeData StoreSimulationState(TimeLong actionTime);

        protected abstract void OnStartPostProcess(int startFrame, int totalFrames, TimeLong clipTime, BaseRuntimeData runtimeData);

        protected abstract void OnPostProcessFrame(int currentFrame, TimeLong clipTime, TimeFrameRate postProcessRate);

        protected abstract void OnEndPostProcess(bool isCompleted);

        /// <summary>
        /// Called when the status is set to PendingStart while a run is pending or in progress.
        /// </summary>
        protected abstract void OnPostProcessInterupt();

        #endregion

        /// <summary>
        /// Returns true when a re-run was scheduled. A refreshed first snapshot forces a full
        /// restart; otherwise the range is converted to action time when it was given in clip time,
        /// then recorded for the loop.
        /// </summary>
        public override bool ChangeRequest(TimeRangeLong changeTimeRange, bool inClipSpace = false)
        {
            if (UpdateFirstControlPoint())
            {
                SetStatus(ProcessStatus.PendingStart);

                return true;
            }

            //modify old time range
            if (inClipSpace)
            {
                locomotionLayer.ToActionTime(ref changeTimeRange);
            }

            // Example: with 3 snapshots this is 3 s, and a range that ends after 3 s or starts
            // before 3 s is recorded.
            Time firstStart = new Time(_controlPoints.Count * CONTROL_POINT_DURATION);

            if (changeTimeRange.end > firstStart || changeTimeRange.start < firstStart)
            {
                MergePendingChangeRange(changeTimeRange);
                SetStatus(ProcessStatus.PendingStart);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the timeline position and play state read by the early-end check in the loop; the
        /// status is not changed here.
        /// </summary>
        public override void CurrentTimeChanged(TimeLong currentTime, bool isPlaying)
        {
            _timelineTime = currentTime;
            _isPlaying = isPlaying;
            UpdateFirstControlPoint();
        }


        /// <summary>
        /// Marks a restart, so the next setup drops every snapshot and processes from the start.
        /// </summary>
        public override void Restart()
        {
            isPendingRestart = true;
            SetStatus(ProcessStatus.PendingStart);
        }

        protected virtual void UpdatePostProcessWorld() { }
        public override bool RunMainPostProcessLoop()
        {
            if (status == ProcessStatus.Idling)
                return false;

            if (status == ProcessStatus.PendingStart)
            {
                UpdatePostProcessWorld();

                // A restart takes priority over a change range; the change range stays stored for
                // a later setup.
                if (isPendingRestart)
                {
                    _controlPoints.Clear();
                    isPendingRestart = false;
                }
                else if (TryGetAndClearPendingChangeRange(out var changeTimeRange))
                {
                    // Keeps the snapshots before the changed second. Example: a change starting at
                    // 3.5 s gives index 3, so with 5 snapshots the ones at 3 and 4 s are removed
                    // and 0 to 2 s remain; index 0 is never removed here.
                    int fromIndex = (int)Math.Floor(changeTimeRange.start.GetSeconds() / CONTROL_POINT_DURATION);
                    fromIndex = Math.Max(1, fromIndex);
                    if (fromIndex < _controlPoints.Count)
                    {
                        _controlPoints.RemoveRange(fromIndex, _controlPoints.Count - fromIndex);
                    }
                }
                // Refills slot 0 after a restart has emptied the list.
                UpdateFirstControlPoint();

                if (_controlPoints.Count == 0 || _controlPoints[0] == null)
                {
                    SetStatus(ProcessStatus.Idling);
                    return false;
                }

                // The run resumes at the time of the last kept snapshot. Example: 3 snapshots give
                // 2 s, the time of snapshot 2.
                TimeLong earliestTime = _SupportControlPoint ? new TimeLong((CONTROL_POINT_DURATION) * (_controlPoints.Count - 1)) : TimeLong.zero;
                CalculateDuration(out var processingStartTime, out var actionEndTime);

                // Nothing to do when the last kept snapshot is already at or past the end.
                if (earliestTime >= actionEndTime)
                {
                    SetStatus(ProcessStatus.Idling);
                    return false;
                }

                int totalFrames = actionEndTime.GetFrame(postProcessRate.rate);
                this.totalFrames = totalFrames;
                // Starts at the frame of earliestTime when resuming, clamped so that at least the
                // last frame is processed.
                this.currentFrame = canStartPostProcessFromControlPoint ? earliestTime.GetFrame(postProcessRate.rate) : 0;
                this.currentFrame = Math.Min(this.currentFrame, this.totalFrames - 1);


                TimeLong firstFrameTime = new TimeLong(currentFrame, postProcessRate.rate);

                PlayLocomotionOnPostProcessWorld(firstFrameTime);

                // Matches the frame chosen above: the last snapshot when resuming, the initial
                // data when starting from frame 0.
                var initialRuntimeData = canStartPostProcessFromControlPoint ? _controlPoints[_controlPoints.Count - 1] : GetInitialRuntimeData();
                OnStartPostProcess(currentFrame, totalFrames, firstFrameTime, initialRuntimeData);

                SetStatus(ProcessStatus.Started);
                // Set just behind the current timeline and behind earliestTime, so the early-end
                // check can pass before any flush has happened.
                _prevTimelineTime = _timelineTime - new Time(1);
                _lastUpdateTimelineTime = earliestTime - new Time(1);
                // Wall-clock time at setup; the early-end check requires more than
                // Stopwatch.Frequency ticks, one second, to have passed since then.
                _lastUpdateSystemTime = Stopwatch.GetTimestamp();
                _frameTimeTracker.Reset();

            }
            else if (status == ProcessStatus.Started)
            {
                // Frames count from clip time zero, not from the source start, so frame n sits at
                // n / rate seconds.
                TimeLong clipTime = new TimeLong(currentFrame, postProcessRate.rate);

                locomotionLayer.ToClipTime(clipTime, out TimeLong animatableTime);
                PlayLocomotionOnPostProcessWorld(animatableTime);

                OnPostProcessFrame(currentFrame, clipTime, postProcessRate);

                currentFrame++;
                //We sample runtime data in more frequently interval then fixed 1 second, due to in User generated clip FR of locomotion tick may not be 30 hz.
                int currentRuntimeIndex = (int)Math.Floor(clipTime.GetSeconds() / CONTROL_POINT_DURATION);
                bool isCompleted = currentFrame >= totalFrames;
                // Appends a snapshot the first time processing reaches a new whole second, and
                // also on the last frame. Example: with snapshots for 0 and 1 s, the frame at 2.0
                // s gives index 2 and appends the third.
                if (isCompleted || currentRuntimeIndex >= _controlPoints.Count)
                {
                    RuntimeData data = StoreSimulationState(clipTime);
                    _controlPoints.Add(data);
                }
                // In seconds; a larger lead over the timeline is allowed during playback than when
                // not playing.
                float restartCheckThreshold = _isPlaying ? 3f : 0.5f;
                // Besides completion, a pass ends early only when all of these hold: clipTime
                // above 1; processing more than the threshold ahead of both the timeline and the
                // last flush point; the last flush behind the timeline; over a second of wall time
                // since setup; and the timeline moved over 0.01 s since the previous flush. An
                // early end calls OnEndPostProcess(false) but keeps the status Started, so frames
                // go on.
                if (isCompleted || (clipTime > 1 && (animatableTime.GetSeconds() - _timelineTime.GetSeconds()) > restartCheckThreshold && (animatableTime.GetSeconds() - _lastUpdateTimelineTime.GetSeconds()) > restartCheckThreshold && _lastUpdateTimelineTime < _timelineTime && (Stopwatch.GetTimestamp() - _lastUpdateSystemTime) > Stopwatch.Frequency && Mathf.Abs(_prevTimelineTime.GetSeconds() - _timelineTime.GetSeconds()) > 0.01f))
                {
                    OnEndPostProcess(isCompleted);
                    _prevTimelineTime = _timelineTime;
                    _lastUpdateTimelineTime = animatableTime;

                    if (isCompleted)
                    {
                        SetStatus(ProcessStatus.Idling);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Converts to action time, plays the locomotion curves on each cloned animatable with
        /// replace blending, then runs the constraint pass with the post-processables; does nothing
        /// without a locomotion layer.
        /// </summary>
        internal void PlayLocomotionOnPostProcessWorld(TimeLong clipTime)
        {
            if (locomotionLayer == null)
                return;
            var animatableTime = locomotionLayer.ToActionTime(clipTime);

            Time postProcessAnimatableTime = new Time(animatableTime.GetSeconds());
            foreach (var animatable in animatables)
            {
                locomotionLayer.timeAction.PlayCurvesPass(postProcessAnimatableTime, BlendMethod.replace, animatable);
            }
            locomotionLayer.timeAction.PlayConstraintsPass(animatables.ToArray(), postProcessAnimatableTime, BlendMethod.replace, _postProcessables);
        }

        /// <summary>
        /// Calls the interrupt hook only when moving into PendingStart from PendingStart or
        /// Started, so a restart or change during a run lets the subclass drop partial work.
        /// </summary>
        internal override void OnStatusChange(ProcessStatus oldStatus, ProcessStatus newStatus)
        {
            if ((oldStatus == ProcessStatus.PendingStart || oldStatus == ProcessStatus.Started) && newStatus == ProcessStatus.PendingStart)
            {
                OnPostProcessInterupt();
            }
        }
    }
}
