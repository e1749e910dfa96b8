/*
 * Base for layers that replay a clip's animation on private copies of its entities and process the
 * result frame by frame. The constructors check the source layers against the clip, copy each
 * entity those layers animate into a new World through a MessagePack round trip, and point the
 * layer's animatables at the copies. A layer whose checks fail stays NotReady. Status changes go
 * through SetStatus so subclasses see every transition, and the clip's change event is routed to
 * Restart. A pending change range, guarded by a lock, holds edited time spans that the processing
 * loop later takes and clears in one step.
 */
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using EntityTypes;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using ILogger = Serilog.ILogger;
using System.Diagnostics;

namespace Entities.Animation.Layers.PostProcess
{
    public abstract class BasePostProcessLayer : TimeActionInstanceLayer
    {

        protected readonly ILogger logger;
        #region Public
        /// <summary>
        /// NotReady marks a layer whose constructor checks failed; Idling means no work,
        /// PendingStart means the next loop call sets up a run, and Started means frames are being
        /// processed.
        /// </summary>
        public enum ProcessStatus : int
        {
            Idling,
            PendingStart,
            Started,
            NotReady
        }
        internal enum LayerPass
        {
            FIRST = 0,
            SECOND = 1
        }
        internal abstract LayerPass layerPass { get; }
        public AnimationClip animationClip { get; set; } = null;

        /// <summary>
        /// The lookup's success flag is ignored; the out value is returned as it comes back.
        /// </summary>
        internal NewtonComponent characterClipMainTargetNewton
        {
            get
            {
                animationClip.TryGetMainTargetEntityComponent(out NewtonComponent newton);
                return newton;
            }
        }

        /// <summary>
        /// Frame n of a run sits n / rate seconds after the run's reference time, so this rate of
        /// 100 spaces frames 10 ms apart.
        /// </summary>
        protected TimeFrameRate postProcessRate { get; set; } = new TimeFrameRate(TimeFrameRateMode.Predefined, 100);//default rate
        protected World postWorld { get; set; } = null;
        public int currentFrame { get; protected set; } = 0;
        public int totalFrames { get; protected set; } = 0;

        /// <summary>
        /// One entry per source layer, in the same order, holding how many animatables CloneWorld
        /// added for it; the animatables list holds them back to back in that order.
        /// </summary>
        internal int[] animatablesCount { get; private set; }
        protected ProcessStatus status { get; private set; } = ProcessStatus.Idling;

        protected bool isPendingRestart { get; set; } = false;

        /// <summary>
        /// Read and written only inside pendingChangeRangeLock, through the three helpers below.
        /// </summary>
        private TimeRangeLong pendingChangeRange { get; set; } = null;
        protected readonly object pendingChangeRangeLock = new object();

        /// <summary>
        /// Reset at the setup of each run and printed by ToString.
        /// </summary>
        internal readonly OperationTimeTracker _frameTimeTracker = new OperationTimeTracker("frame processing");

        internal readonly List<BaseLayer> _sourceLayers = new List<BaseLayer>();
        /// <summary>
        /// Objects whose constraints are applied during playback; only the single-source
        /// constructor adds one.
        /// </summary>
        internal readonly List<IPostProcessable> _postProcessables = new List<IPostProcessable>();

        /// <summary>
        /// If there is no post process layer available for constraint 
        /// </summary>
        public BasePostProcessLayer(ILogger logger) : base("PostProcess Layer")
        {
            this.logger = logger;
        }

        /// <summary>
        /// Starts NotReady and becomes ready only when the source layer belongs to the clip, is a
        /// TimeActionInstanceLayer and the clip has a Newton main target; any early return leaves
        /// it NotReady with no cloned world.
        /// </summary>
        public BasePostProcessLayer(ILogger logger, IPostProcessable postprocessable, AnimationClip parentClip, BaseLayer sourcelayer) : base("PostProcessLayer")
        {
            this.logger = logger;
            status = ProcessStatus.NotReady;

            animationClip = parentClip;
            // Subscribed before the checks, so even a NotReady layer gets change events until
            // ClearClipReferences unsubscribes it.
            animationClip.onChangeRequested += Restart;

            _postProcessables.Clear();
            if (postprocessable != null)
            {
                _postProcessables.Add(postprocessable);
            }

            if (!animationClip.layers.Contains(sourcelayer) || !(sourcelayer is TimeActionInstanceLayer))
            {
                logger.Warning("[PostProcessLayer] parent clip has no source layer: " + sourcelayer.FriendlyName);
                return;
            }
            if (!animationClip.TryGetMainTargetEntityComponent(out NewtonComponent character))
            {
                logger.Warning("[PostProcessLayer] parent clip has no newton actor");
                return;
            }

            _sourceLayers.Clear();
            _sourceLayers.Add(sourcelayer);

            CloneWorld();

            // A null postprocessable also counts as wanting processing; only a false DoProcessing
            // starts the layer idle.
            if (postprocessable?.DoProcessing != false)
                status = ProcessStatus.PendingStart;
            else
                status = ProcessStatus.Idling;
        }
        /// <summary>
        /// Runs the same checks for each layer in turn; the first failing layer leaves this layer
        /// NotReady, with the earlier layers kept in _sourceLayers but no world cloned.
        /// </summary>
        public BasePostProcessLayer(ILogger logger, AnimationClip parentClip, BaseLayer[] layers) : base("PostProcessLayer")
        {
            this.logger = logger;
            status = ProcessStatus.NotReady;

            animationClip = parentClip;
            animationClip.onChangeRequested += Restart;

            _sourceLayers.Clear();
            foreach (var layer in layers)
            {
                _postProcessables.Clear();
                if (!animationClip.layers.Contains(layer) || !(layer is TimeActionInstanceLayer))
                {
                    logger.Warning("[PostProcessLayer] parent clip has no source layer: " + layer.FriendlyName);
                    return;
                }
                if (!animationClip.TryGetMainTargetEntityComponent(out NewtonComponent character))
                {
                    logger.Warning("[PostProcessLayer] parent clip has no newton actor");
                    return;
                }

                _sourceLayers.Add(layer);
            }

            CloneWorld();
            status = ProcessStatus.PendingStart;

        }

        /// <summary>
        /// Unsubscribes from the clip's change event and drops the clip, so the layer no longer
        /// reacts to it.
        /// </summary>
        public void ClearClipReferences()
        {
            if (animationClip != null)
                animationClip.onChangeRequested -= Restart;
            animationClip = null;
        }


        /// <summary>
        /// Event-handler form of Restart, wired to the clip's onChangeRequested; sender is
        /// formatted into the log, so it must not be null.
        /// </summary>
        public void Restart(object sender, EventArgs e)
        {
            logger.Debug($"Restart requested by {sender.ToString()}{e?.ToString()}");
            Restart();
        }

        /// <summary>
        /// The hook runs before the field changes, so inside OnStatusChange the status property
        /// still gives the old value.
        /// </summary>
        protected void SetStatus(ProcessStatus newStatus)
        {
            OnStatusChange(status, newStatus);
            status = newStatus;
        }


        #endregion

        /// <summary>
        /// Entities are matched by guid in the new world, so an entity animated through several
        /// animatables or layers is copied once and shared. Example: two layers each animating
        /// three members of one character give one clone and animatablesCount {3, 3}.
        /// </summary>
        private void CloneWorld()
        {
            if (_sourceLayers.Count == 0)
            {
                logger.Warning("post process layer failed to clone the world, no source layers found!");
                return;
            }
            postWorld = new World();
            animatables.Clear();
            animatablesCount = new int[_sourceLayers.Count];
            MessagePackDataSerializer dataSerializer = new MessagePackDataSerializer();
            for (int i = 0, maxi = _sourceLayers.Count; i < maxi; i++)
            {
                BaseLayer layer = _sourceLayers[i];

                var layerAnimatableCount = 0;
                foreach (AnimatableReference animatable in layer.animatables)
                {
                    var component = animatable.target.component;
                    if (component == null)
                        continue;

                    var clonedEntity = postWorld.RootEntities.Find(e => e.guid == component.entity.guid);
                    if (clonedEntity == null)
                    {
                        // Serializing and then deserializing builds a new entity object, so
                        // animation played on it does not touch the original.
                        clonedEntity = dataSerializer.Deserialize<Entity>(dataSerializer.Serialize(component.entity));
                        postWorld.Add(clonedEntity);
                        clonedEntity.OnDeserialize();
                    }

                    // The reference keeps the original animatable's key but targets the clone's
                    // animatable component.
                    var animationReference = new AnimatableReference(animatable.GetKey(), clonedEntity.GetComponentWithInterface<AnimatableComponent>());
                    animatables.Add(animationReference);
                    layerAnimatableCount++;
                }
                animatablesCount[i] = layerAnimatableCount;
            }

            // Called once after all clones have been added, following each clone's own
            // OnDeserialize.
            postWorld.OnDeserialize();
        }
        #region Abstract

        public abstract void CurrentTimeChanged(TimeLong currentTime, bool isPlaying);

        public abstract void Restart();

        public abstract bool ChangeRequest(TimeRangeLong changeTimeRange, bool inClipSpace = false);

        protected abstract TimeLong CalculateDuration(out TimeLong start, out TimeLong end);

        public abstract bool RunMainPostProcessLoop();

        internal abstract void OnStatusChange(ProcessStatus oldStatus, ProcessStatus newStatus);

        #endregion

        /// <summary>
        /// Null clears the range; otherwise the range overwrites the stored one, reusing the stored
        /// object when there is one.
        /// </summary>
        protected void SetPendingChangeRange(TimeRangeLong animationRange)
        {
            lock (pendingChangeRangeLock)
            {
                if (animationRange == null)
                    pendingChangeRange = null;
                else if (pendingChangeRange == null)
                    pendingChangeRange = new TimeRangeLong(animationRange);
                else
                    pendingChangeRange.Set(animationRange);
            }
        }

        /// <summary>
        /// Null input is ignored; otherwise the range is stored or merged into the one already
        /// stored.
        /// </summary>
        protected void MergePendingChangeRange(TimeRangeLong animationRange)
        {
            if (animationRange == null)
                return;
            lock (pendingChangeRangeLock)
            {
                if (pendingChangeRange == null)
                    pendingChangeRange = new TimeRangeLong(animationRange);
                else
                    pendingChangeRange.Merge(animationRange);
            }
        }

        /// <summary>
        /// Copies and clears the stored range under one lock, so a range recorded afterwards is
        /// kept for the next call; returns false when nothing was pending.
        /// </summary>
        protected bool TryGetAndClearPendingChangeRange(out TimeRangeLong animationRange)
        {
            animationRange = null;
            lock (pendingChangeRangeLock)
            {
                if (pendingChangeRange != null)
                {
                    animationRange = pendingChangeRange.Clone();
                    pendingChangeRange = null;
                }
            }
            return animationRange != null;
        }
        /// <summary>
        /// Example: frame 50 of 200 gives 0.25; when totalFrames is 0 the divisor becomes 1,
        /// avoiding a division by zero.
        /// </summary>
        public float GetProgressFraction()
        {
            return (float)currentFrame / (totalFrames > 0 ? totalFrames : 1);
        }

        public ProcessStatus GetStatus()
        {
            return status;
        }

        /// <summary>
        /// Log summary: main target name or "Empty", curve count, action duration in seconds when
        /// the action is a TimeAction, then the frame timer and the rate.
        /// </summary>
        public override string ToString()
        {
            return $"Main target: {mainTarget?.component?.FriendlyName ?? "Empty"} Curves: {action?.curveCount ?? 0}, duration: {(action as TimeAction)?.dataRange.duration.GetSeconds() ?? 0}\n {_frameTimeTracker.ToString()}\n {postProcessRate.ToString()}";
        }
    }
}
