/*
 * Abstract base for live capture device actions that drive an animatable target entity from
 * incoming frames and record those frames into a separate TimeAction. Input arrives through
 * InputDataReceived and OnUpdateFromLatestLiveFrame; the latter marks the receiver live either
 * directly or through an assigned state poller. FireOnDataReceiverStateChangedEvent then builds or
 * frees the recording frame cache, but only while no recording is running. Recording runs as
 * PrepareToStartRecording, StartRecording, per-frame recording, PrepareToStopRecording,
 * StopRecording and PostStopRecording, with recordingPhase holding the state. Subclasses build the
 * recording action and frame cache in PrepareRecordingFrameCacheInternal, and frameCacheSync
 * guards that work.
 */
using Entities.Abstractions.Helper;
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Persistence.IWorld;
using Entities.JalvorixCaptureTools;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using EntityMathematics;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.LiveInputFrames;
using MessagePack;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Entities.Animation.Actions.LiveActions
{
    /// <summary>
    /// The union keys 0 to 5 are written into serialized data to pick the concrete subclass, so
    /// changing or reusing a key breaks loading of previously saved actions.
    /// </summary>
    [MessagePackObject(false)]
    [Union(0, typeof(GenericLiveAction))]
    [Union(1, typeof(SmartsuitProLiveAction))]
    [Union(2, typeof(SmartgloveLiveAction))]
    [Union(3, typeof(FaceCaptureLiveAction))]
    [Union(4, typeof(SkeletalLiveAction))]
    [Union(5, typeof(CoilProLiveAction))]
    public abstract class BaseLiveAction : TimeAction, IDisposable, IInputDevice
    {
        public enum DataReceiverQuality
        {
            NO_DATA,
            POOR,
            NORMAL,
            TURBO
        }

        /// <summary>
        /// Setting isRecording only moves the phase to PendingStart or PendingStop; reaching
        /// Recording or NoRecording takes an explicit SetRecordingPhase call.
        /// </summary>
        public enum RecordingPhase
        {
            NoRecording, // notification: Receiver is not recording
            PendingStart, // notification: Receiver prepared to start recording of next packets
            Recording, // state: Receiver already recording and pushing data to recording
            PendingStop // notification: Receiver prepared to stop recording, all recording data must be finished
        }

        internal const int RECORDING_CACHE_WAIT_TIME = 3000;

        [Key("LiveTarget")]
        [ExposedProperty("Target")]
        public ComponentReference<AnimatableComponent> liveTargetReference { get; private set; }
                    = new ComponentReference<AnimatableComponent>();


        /// <summary>
        /// The target reference key returned by the targetReferenceKey override below, so
        /// animatables and curves of this action are looked up under this key.
        /// </summary>
        [Key("LiveTargetKey")] public string liveTargetReferenceKey { get; set; } = "*MainTarget*";

        [Key("InputDeviceID")]
        protected string deviceID { get; set; } = "";


        [IgnoreMember]
        public float hardwareDataRate { get; protected set; } = 100f; // hz

        /// <summary>
        /// Kept consistent with hardwareDataRate: 100 Hz gives a step of 1 / 100 = 0.01 s.
        /// </summary>
        [IgnoreMember]
        public float averageRealHardwareStep { get; internal set; } = 1f / 100f; // seconds, it is updated in loop

        [IgnoreMember]
        public readonly SamplesCounter inputProcessRate = new SamplesCounter(100);

        [IgnoreMember]
        public readonly SamplesCounter solverRate = new SamplesCounter(100);


        [IgnoreMember] public bool shouldBlockInputSolveProcessing { get; protected set; } = false;


        [IgnoreMember] public bool IsInBackground { get; private set; } = false;

        /// <summary>
        /// Assigned the Stopwatch tick count on every InputDataReceived call, so it is in Stopwatch
        /// ticks, not seconds.
        /// </summary>
        [IgnoreMember]
        public long LastSystemTimestamp { get; internal set; } = 0; // stores stopwatch timestamp from when it was deserialized


        [IgnoreMember]
        public long LastSystemAlignedStamp { get; internal set; } = 0; // stores stopwatch timestamp from when it was deserialized

        [IgnoreMember]
        public TimeLong LastHardwareTimestamp { get; internal set; } = TimeLong.zero;


        [IgnoreMember] // state machine for recording
        internal RecordingPhase recordingPhase { get; private set; } = RecordingPhase.NoRecording;

        /// <summary>
        /// Hardware time at which the recording starts, computed in PrepareToStartRecording;
        /// GetRecordingLocalTime subtracts it from LastHardwareTimestamp.
        /// </summary>
        [IgnoreMember]
        public TimeLong recordingBaseTimestamp { get; protected set; } = TimeLong.zero;


        [IgnoreMember] public TimeLong recordingDuration { get; private set; } = TimeLong.zero;


        [IgnoreMember] public TimeAction recordingAction { get; private set; } = null;


        [IgnoreMember]
        protected BaseLiveFrameCache recordingFrameCache { get; set; } = null;


        /// <summary>
        /// Guards building, checking and freeing of recordingAction and recordingFrameCache, which
        /// can happen on a worker task as well as on the caller's thread.
        /// </summary>
        [IgnoreMember] protected readonly object frameCacheSync = new object();


        public static bool USE_CONST_KEY_REDUCER
        {
            get; set;
        } = true;


        protected BaseLiveAction(string name, string deviceID, int pluginID, ILogger logger = null)
        {
            _logger = logger ?? Logger.GetLogger<BaseLiveAction>();
            // The suffix is appended, so a name of "Body" becomes "Body Action".
            this.name = name + " Action";
            this.deviceID = deviceID;
            this.ProductID = pluginID;
        }

        [SerializationConstructor]
        protected BaseLiveAction()
        {
            // The serializer passes no logger, so a default one is created only when none is set.
            _logger ??= Logger.GetLogger<BaseLiveAction>();
        }



        [IgnoreMember]
        public override string targetReferenceKey => liveTargetReferenceKey;


        [Key("pluginID")]
        public int ProductID { get; protected set; }

        [IgnoreMember]
        public string DeviceID => deviceID;

        [IgnoreMember]
        public virtual bool hasOwnSolver => false;

        [IgnoreMember]
        public abstract bool HasDirectDataAssignment { get; }


        [IgnoreMember]
        public override string TotalPath =>
            SerializedPropertyChange.BuildPath("Action", PathSegment);


        public void SetInBackgroundState(bool mode)
        {
            IsInBackground = mode;
        }


        /// <summary>
        /// This method will be called when clip is not in use and someone is using timeline seeks.
        /// First of all we should check of live action is generally support special timed calibration and,
        /// if we have such support then we must try to assign data.
        /// </summary>
        /// <param name="animatables"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public virtual bool DirectDataAssignment(ReadOnlySpan<BaseAnimatableReference> animatables, TimeLong time)
        {
            // Actions without direct data support report false so the caller knows nothing was
            // applied.
            if (!this.HasDirectDataAssignment) return false;


            // The time is converted from TimeLong to seconds for the constraint pass, and replace
            // blending overwrites the current pose rather than mixing with it.
            Time timeA = new Time(time.GetSeconds());
            BlendMethod blendMethod = BlendMethod.replace;

            // we use special flag - force everything, because we want to update live data on seek.
            this.PlayConstraintsPass(animatables,
                                     timeA,
                                     blendMethod,
                                     alwaysApplyPose: true);

            return true;
        }

        #region Recording Actions

        [IgnoreMember]
        public bool isRecording
        {
            get => recordingPhase != RecordingPhase.NoRecording;
            set
            {
                if (value)
                {
                    // Setting true while already recording is logged but still restarts the phase
                    // at PendingStart.
                    if (recordingPhase != RecordingPhase.NoRecording)
                    {
                        _logger.Error("[BaseLiveAction " + this.name +
                                      "] change recording state while already recording!");
                    }

                    SetRecordingPhase(RecordingPhase.PendingStart);
                }
                else
                {
                    // Setting false while not recording is a no-op, so a stray stop cannot create
                    // a PendingStop with nothing to finish.
                    if (recordingPhase != RecordingPhase.NoRecording)
                        SetRecordingPhase(RecordingPhase.PendingStop);
                }
            }
        }

        internal void SetRecordingPhase(RecordingPhase phase)
        {
            // No transition is validated here; any phase can follow any other.
            recordingPhase = phase;
        }

        /// <summary>
        /// Example: LastHardwareTimestamp of 12.5 s and a base of 10 s give a local recording time
        /// of 2.5 s.
        /// </summary>
        public TimeLong GetRecordingLocalTime() => LastHardwareTimestamp - recordingBaseTimestamp;

        protected void CreateRecordingAction()
        {
            recordingAction = new TimeAction();
        }

        #endregion

        public override void ResolveDependencies(IWorldOfEntities world)
        {
            base.ResolveDependencies(world);
            liveTargetReference.Deserialize(world);
        }

        public virtual Entity GetSyncedLiveEntity() => liveTargetReference.component?.entity;

        public virtual Entity GetSolverLiveEntity() => liveTargetReference.component?.entity;

        public event EventHandler<bool> onDataReceiverLiveStateChanged;

        public void FireOnDataReceiverStateChangedEvent(bool newState)
        {
            // Should not prepare cache data until first recording started.
            if (!isRecording)
            {
                // While a recording runs the cache is left untouched in both directions, so a
                // receiver dropout cannot free data being recorded.
                if (newState == false)
                {
                    // Data receiver state could be false.
                    // It is Ok to free our recording action and fCurves which are uselessly consuming RAM.
                    FreeRecordingFrameCache();
                    inputProcessRate.Reset();
                    solverRate.Reset();
                }
                else
                {
                    // Preparation runs on a worker task so raising the event does not block on
                    // cache allocation.
                    TaskHelper.FireAndForgetExecute(PrepareRecordingFrameCacheAsync());
                }
            }

            // The flag is stored before listeners run, so a handler calling IsDataReceiverLive
            // sees the new state.
            _isDataReceiverLive = newState;

            onDataReceiverLiveStateChanged?.Invoke(this, newState);
        }


        [IgnoreMember] private bool _isDataReceiverLive;

        public bool IsDataReceiverLive() => this._isDataReceiverLive;

        public DataReceiverQuality GetDataReceivingQuality()
        {
            return DataReceiverQuality.NO_DATA;
        }

        public virtual bool InputDataReceived(LiveInputFrameBuffer liveInputFrameBuffer)
        {
            LastSystemTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();

            inputProcessRate.Increment();

            // The base only timestamps and counts the input, and reports false to show it consumed
            // nothing.
            return false;
        }


        public virtual void OnUpdateFromLatestLiveFrame()
        {
            // Only a receiver not yet marked live is checked; once live, later frames skip this
            // path.
            if (!_isDataReceiverLive)
            {
                if (_statePoller != null)
                {
                    _statePoller.RunSafeCheckForLiveAction(this);
                }
                else
                {
                    FireOnDataReceiverStateChangedEvent(true);
                }
            }
        }


        [IgnoreMember] private LiveActionStatePoller _statePoller = null;

        [IgnoreMember] protected ILogger _logger { get; set; }

        internal void AssignStatePoller(LiveActionStatePoller statePoller) => _statePoller = statePoller;

        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);
            liveTargetReference.Deserialize(world);
        }

        public bool WaitForPreparingFrameCache()
        {
            // Blocks while another thread holds the lock, for example a worker task inside
            // PrepareRecordingFrameCacheInternal, then reports whether the cache is ready; it does
            // not wait for a preparation task that has not yet taken the lock.
            lock (frameCacheSync)
            {
                return IsRecordingCacheReady();
            }
        }

        /// <summary>
        /// All three conditions must hold: a recording action, a cache object, and allocated curve
        /// storage in that cache.
        /// </summary>
        public bool IsRecordingCacheReady()
            => recordingAction != null && recordingFrameCache != null && recordingFrameCache.IsCacheAllocated();


        internal async Task PrepareRecordingFrameCacheAsync(bool forceUpdateCache = false)
        {
            // A quick check under the lock avoids starting a worker task when the cache is already
            // ready; forceUpdateCache skips this check so PostStopRecording can rebuild after a
            // free.
            lock (frameCacheSync)
            {
                if (IsRecordingCacheReady() && !forceUpdateCache)
                    return;
            }

            await Task.Run(() =>
            {
                lock (frameCacheSync)
                {
                    PrepareRecordingFrameCacheInternal();
                }
            });
        }

        /// <summary>
        /// Synchronous variant used by StartRecording; the readiness check and the build share one
        /// lock hold.
        /// </summary>
        internal void PrepareRecordingFrameCache()
        {
            lock (frameCacheSync)
            {
                if (!IsRecordingCacheReady())
                    PrepareRecordingFrameCacheInternal();
            }
        }

        protected abstract void PrepareRecordingFrameCacheInternal();

        internal void FreeRecordingFrameCache()
        {
            lock (frameCacheSync)
            {
                // The subclass hook runs first, while recordingAction and the cache still exist.
                OnFreeRecordingFrameCache();
                recordingAction = null;
                recordingFrameCache?.FreeCurvesCache();
            }
        }

        internal virtual void OnFreeRecordingFrameCache()
        {
        }

        /// <summary>
        /// Called when backend have received "prepare to record" but AFTER some time.
        /// This will caching all things to record into separate action,
        /// clone constraints and create desired entity to play all events on it later.
        /// 
        /// Next conversation will make a bit latter, must take on setup stage.
        /// </summary>
        public virtual void PrepareToStartRecording(long systemTimeStamp)
        {
            // The offset is the Stopwatch tick difference between the start request and the last
            // aligned stamp; when no aligned stamp exists yet it is zero. Example: with a
            // frequency of 10,000,000 ticks per second, a difference of 2,500,000 ticks gives 0.25
            // s, while 30,000,000 ticks gives 3 s and is clamped to 1 s.
            long usSince = systemTimeStamp - (LastSystemAlignedStamp > 0 ? LastSystemAlignedStamp : systemTimeStamp);
            double timeShiftSeconds = usSince / (double)System.Diagnostics.Stopwatch.Frequency;
            var timeShift = new TimeLong(Mathf.Clamp(timeShiftSeconds, -1.0, 1.0));
            recordingBaseTimestamp = LastHardwareTimestamp + timeShift;


            // The live input component gets the same base time so its recorded TimeStamp values
            // start from the recording start.
            if (liveTargetReference.component != null)
            {
                var liveInput = liveTargetReference.component.entity.GetComponentWithInterface<BaseLiveInputComponent>();
                if (liveInput != null)
                    liveInput.timeStamp = recordingBaseTimestamp;
            }

            // This must come after recordingBaseTimestamp is set, since it moves the phase to
            // PendingStart.
            isRecording = true;
        }

        public virtual bool StartRecording(TimeLong timeStamp)
        {
            bool wasCacheReady = WaitForPreparingFrameCache();

            if (!wasCacheReady)
            {
                _logger.Warning("[BaseLiveAction " + name + "] Recording Frame Cache is not ready for recording, " +
                                "let's do it now!");
                PrepareRecordingFrameCache();
            }

            // The only early false: a cache object that exists but could not allocate its storage.
            if (recordingFrameCache != null && !recordingFrameCache.IsCacheAllocated())
                return false;

            // The recording action takes copies of this action's constraints and animatables so
            // recorded curves bind to the same targets.
            recordingAction?.CloneConstraints(this);
            recordingAction?.CloneAnimatables(this);


            // Record first frame(shallow copy of clean component data)

            var recordedEntity = GetSolverLiveEntity();

            // The first frame is recorded at local time zero from the solver entity, giving a
            // starting pose before any input frame.
            recordingFrameCache
                ?.RecordComponent(recordedEntity, TimeLong.zero);

            // True only if a target entity, a recording action and a frame cache all exist.
            return liveTargetReference.component?.entity != null &&
                   recordingAction != null &&
                   recordingFrameCache != null;
        }


        public virtual void RecordInputFrameDirect(BaseLiveInputFrame frame, TimeLong timeStamp, double fraction = 1.0)
        {
            // Assumes StartRecording succeeded; a missing cache or target is not checked here.
            recordingFrameCache.RecordFrame(liveTargetReference.component.entity, timeStamp, frame, fraction);
        }


        public virtual void PrepareToStopRecording(RecordingDurationProvider recordingDuration)
        {
            this.recordingDuration = recordingDuration.duration;

            isRecording = false;
        }

        public virtual void StopRecording()
        {
            // A phase other than NoRecording here means the stop was never completed by the
            // receiving side, so it is forced to NoRecording before the cache is finished.
            if (isRecording)
            {
                _logger.Warning(
                    "[BaseLiveAction " + name +
                    "] Recording must be finished on that stage! Probably packages not longer receiving, is it a test?!");
                SetRecordingPhase(RecordingPhase.NoRecording);
            }

            // Uses the duration stored by PrepareToStopRecording, which stays at zero if that
            // method was not called.
            recordingFrameCache?.FinishRecording(recordingDuration);
        }

        /// <summary>
        /// For acting after StopRecording preformed,
        /// for example preparing cache for new recordings if current bind/calib clip was recorded BUT NOT APPLIED now!
        /// </summary>
        public virtual void PostStopRecording()
        {
            // Freeing first and then forcing a rebuild leaves a fresh cache ready for the next
            // recording while the finished one is released.
            FreeRecordingFrameCache();
            TaskHelper.FireAndForgetExecute(PrepareRecordingFrameCacheAsync(true));
        }

        public virtual bool IsRecordedActionNotEmpty()
        {
            var liveInput = liveTargetReference.component?.entity.GetComponentWithInterface<BaseLiveInputComponent>();
            // With no live input component there is no TimeStamp curve to inspect, so the
            // recording is treated as not empty.
            if (liveInput == null)
                return true;

            string timeStampPath = liveTargetReference.component
                .GetPathForAnimationAttributeInComponent(liveInput, "TimeStamp").ToString();

            // The curve time ranges are refreshed before the lookup so the key count reflects
            // frames recorded so far.
            recordingAction?.fCurves.RequestTimeRangeUpdate();
            IAnimationCurve timeStampCurve = recordingAction?.GetFCurve(liveTargetReferenceKey, timeStampPath);

            _logger.Information(string.Format("[BaseLiveAction {0}] recordingAction {1} and {2}, {3}",
                                              name, recordingAction, timeStampCurve,
                                              timeStampCurve != null ? timeStampCurve.keyCount : 0));

            // More than one key is required, because StartRecording alone already writes the frame
            // at time zero.
            return recordingAction != null && timeStampCurve != null && timeStampCurve.keyCount > 1;
        }

        public virtual void ApplyRecordedActionIntoANewLayerAction(ActorClip actorClip,
                                                                   BaseTimeActionLayer layer,
                                                                   TimeAction newLayerAction,
                                                                   TimeLong recordingLength)
        {
            // Requires a recording action; the constraints and animatables are copied before the
            // curves are migrated so the curves have targets to bind to.
            newLayerAction.CloneConstraints(recordingAction);
            newLayerAction.CloneAnimatables(recordingAction);
            newLayerAction.MigrateCurves(recordingAction.fCurves, recordingLength);
        }

        public bool HasRecordedAction() => recordingAction != null;

        public T GetLiveInputComponent<T>() where T : BaseLiveInputComponent
            => GetSyncedLiveEntity()?.GetComponentWithInterface<T>();

        public abstract void Dispose();


        public abstract void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent,
                                                   List<object> bundledCommands);

        public abstract void CheckConstraintsOnPair(string animatableKey, string animatableKey2,
                                                    BaseClip clip, BaseLiveInputComponent liveInputComponent,
                                                    NewtonComponent newtonComponent,
                                                    List<object> bundledCommands);
    }
}
