/*
 * Bakes the animation of the layers that come before a target layer in its clip, one fixed-rate
 * frame per call, and hands each frame to subclasses. The constructor collects those earlier
 * layers, and the base class clones their entities into a private world. RunMainPostProcessLoop
 * goes from PendingStart, where it measures the span and plays frame 0, to Started, where each
 * call plays the sources at the next frame time and calls OnPostProcessFrame. After the last frame
 * it calls OnEndPostProcess and returns to Idling. ChangeRequest and Restart only re-arm
 * PendingStart, so each run re-bakes the whole span from frame 0.
 */
using System.Collections.Generic;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using Entities.Persistence.Serializer;
using EntityTypes;
using Serilog;
using Serilog.Context;


namespace Entities.Animation.Layers.PostProcess
{
    public abstract class BasePostProcessBakedClip : BasePostProcessLayer
    {
        /// <summary>
        /// Null when the layer passed to the constructor is not a BakedTimeActionInstanceLayer;
        /// each use checks for that.
        /// </summary>
        public BakedTimeActionInstanceLayer bakedTargetLayer { get; protected set; }

        private TimeLong timelineTime = TimeLong.zero;
        private TimeLong prevTimelineTime;

        private TimeLong processingStartTime = TimeLong.zero;

        /// <summary>
        /// Called once per run after frame 0 has been played, with startFrame 0, the frame count
        /// and the time of frame 0.
        /// </summary>
        protected abstract void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time);

        /// <summary>
        /// Called once per frame, after the source layers have been played on the cloned entities
        /// at time.
        /// </summary>
        protected abstract void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate);

        protected abstract void OnEndPostProcess(bool isCompleted);

        public override string FriendlyName => $"Baked Layer for {_sourceLayers.Count} layers";

        /// <summary>
        /// Reports the second pass; locomotion post-process layers report the first.
        /// </summary>
        internal override LayerPass layerPass => LayerPass.SECOND;

        /// <summary>
        /// Both helpers read the first animatable, which CloneWorld points at a copy in the
        /// post-process world, so the humanoid found here is that copy; null when no animatable was
        /// collected.
        /// </summary>
        protected HumanoidComponent postHumanoid => animatables.Count > 0 ? animatables[0].target.component.entity.GetComponent<HumanoidComponent>() : null;

        protected AnimatableComponent postAnimatable => animatables.Count > 0 ? animatables[0].target.component : null;

        /// <summary>
        /// The source layers are computed before the base constructor runs, because that
        /// constructor checks them and clones their entities.
        /// </summary>
        public BasePostProcessBakedClip(ILogger logger, AnimationClip parentClip, BaseLayer bakedTargetLayer, TimeLong timelineTime)
            : base(logger, parentClip, GetSourceLayers(parentClip, bakedTargetLayer))
        {
            this.bakedTargetLayer = bakedTargetLayer as BakedTimeActionInstanceLayer;
        }

        /// <summary>
        /// Returns the clip's layers in order, up to but not including bakedTargetLayer; if that
        /// layer is not in the clip, every layer is returned. Example: layers A, B, T, C with
        /// target T give A, B.
        /// </summary>
        private static BaseLayer[] GetSourceLayers(AnimationClip animClip, BaseLayer bakedTargetLayer)
        {
            
            List<BaseLayer> sourceLayers = new List<BaseLayer>();
            for (int i = 0, maxi = animClip.layers.Count; i < maxi; i++)
            {
                if (animClip.layers[i] == bakedTargetLayer)
                {
                    break;
                }
                sourceLayers.Add(animClip.layers[i]);
            }
            return sourceLayers.ToArray();
        }

        /// <summary>
        /// A layer that failed its constructor checks stays NotReady and ignores changes; otherwise
        /// any change, whatever its range, schedules a full re-bake.
        /// </summary>
        public override bool ChangeRequest(TimeRangeLong changeTimeRange, bool inClipSpace = false)
        {
            if (status == ProcessStatus.NotReady)
            {
                return false;
            }
            SetStatus(ProcessStatus.PendingStart);
            return true;
        }

        public override void CurrentTimeChanged(TimeLong currentTime, bool isPlaying) { }

        public override void Restart()
        {
            if (status == ProcessStatus.NotReady)
            {
                return;
            }
            SetStatus(ProcessStatus.PendingStart);
        }

        /// <summary>
        /// Returns the longest span among the sources and sets start to the earliest source start.
        /// Example: sources spanning 2 to 5 s and 1 to 3 s give start 1 s and duration 3 s.
        /// </summary>
        protected override TimeLong CalculateDuration(out TimeLong start, out TimeLong end)
        {
            start = TimeLong.zero;
            end = TimeLong.zero;

            TimeLong earliestStartTime = TimeLong.zero;
            TimeLong longestDuration = TimeLong.zero;
            foreach (BaseLayer source in _sourceLayers)
            {
                if ((source as TimeActionInstanceLayer).GetTimeTransformStartEnd(ref start, ref end))
                {
                    // A zero longest duration means no source has been counted yet, so its start
                    // is taken as is instead of being compared with the zero default.
                    if (longestDuration == TimeLong.zero)
                        earliestStartTime = start;
                    else
                        earliestStartTime = TimeLong.Min(earliestStartTime, start);

                    longestDuration = TimeLong.Max(longestDuration, end - start);
                }
            }
            start = earliestStartTime;
            return longestDuration;
        }

        private void UpdatePostProcessWorld()
        {

        }
        /// <summary>
        /// Returns false while idle or when there is nothing to bake, and true on every call that
        /// did work.
        /// </summary>
        public override bool RunMainPostProcessLoop()
        {
            if (status == ProcessStatus.Idling)
            {
                return false;
            }

            if (status == ProcessStatus.PendingStart)
            {
                UpdatePostProcessWorld();

                TimeLong earliestTime = TimeLong.zero;
                TimeLong duration = CalculateDuration(out processingStartTime, out var actionEndTime);
                // earliestTime is zero, so this idles the layer when no source gives a positive
                // span.
                if (earliestTime >= duration)
                {
                    SetStatus(ProcessStatus.Idling);
                    return false;
                }

                int totalFrames = duration.GetFrame(postProcessRate.rate);
                this.totalFrames = totalFrames;
                this.currentFrame = 0;

                TimeLong firstFrameTime = processingStartTime + new TimeLong(currentFrame, postProcessRate.rate);

                // The target layer stays off for the whole bake and is switched back on only after
                // the final frame, so a run restarted midway keeps it off until a later run
                // completes.
                if (bakedTargetLayer != null) bakedTargetLayer.isLayerActive = false;
                // Only the source layers are played, on the cloned animatables; animatablesCount
                // tells the call how many of those animatables belong to each source layer in
                // turn.
                BaseClip.PlaybackAnimationPassFlow(firstFrameTime, animatables.ToArray(), animatablesCount, _sourceLayers);

                OnStartPostProcess(currentFrame, totalFrames, firstFrameTime);

                SetStatus(ProcessStatus.Started);
                // Drops any stored change range, since this run covers the whole span anyway.
                SetPendingChangeRange(null);
                prevTimelineTime = timelineTime - new Time(1);
                _frameTimeTracker.Reset();

            }
            else if (status == ProcessStatus.Started)
            {
                // Each call handles exactly one frame: at 100 frames per second, frame 250 lies
                // 2.5 s after processingStartTime.
                TimeLong animatableTime = processingStartTime + new TimeLong(currentFrame, postProcessRate.rate);
                BaseClip.PlaybackAnimationPassFlow(animatableTime, animatables.ToArray(), animatablesCount, _sourceLayers);

                OnPostProcessFrame(currentFrame, animatableTime, postProcessRate);

                currentFrame++;
                // With totalFrames 3, frames 0, 1 and 2 are processed and the third Started call
                // ends the run.
                bool isCompleted = currentFrame >= totalFrames;
                if (isCompleted)
                {
                    OnEndPostProcess(isCompleted);
                    prevTimelineTime = timelineTime;

                    if (bakedTargetLayer != null) bakedTargetLayer.isLayerActive = true;
                    SetStatus(ProcessStatus.Idling);
                }
            }
            return true;
        }

    }
}
