/*
 * Records live input into live actions. When recording starts, it replays each qualifying device's
 * buffered history frames into its paired live action, then runs up to three background threads
 * that drain each device's frame queue into that action until a stop is requested and no action is
 * still recording. Each device is assigned to a thread by its index in inputDevicesJobs modulo the
 * thread count, and AddJob wakes the thread that owns a device. The expected order is
 * StartRecording, AddJob as data arrives, PrepareToStopRecording, StopRecording, and then
 * ApplyRecordedLiveLayerIntoANewLayer to copy each recorded live layer into a new clip layer. The
 * worker threads and the caller share isProcessing, isPendingStop, inputDevicesJobs and
 * recordingEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.Layers;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using EntityMathematics;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using MessagePack;
using Serilog;

namespace Entities.Persistence
{
    public class WorldRecorder
    {
        //I suspect 2 or 3 threads are the most efficient base on the number of logical cores in a processor nowadays
        private const int NUMBER_OF_THREADS = 3;
        /// <summary>
        /// IgnoreMember is the MessagePack attribute that keeps these runtime-only members out of
        /// serialization.
        /// </summary>
        [IgnoreMember]
        protected Thread[] recorderThreads { get; private set; }
        [IgnoreMember]
        protected AutoResetEvent[] recorderResetEvents { get; private set; }
        [IgnoreMember]
        protected World recorderWorld { get; private set; }

        /// <summary>
        /// Loop condition of the worker threads: it is set before they start and cleared either by
        /// StopRecording or by a worker that finds every action finished.
        /// </summary>
        [IgnoreMember]
        protected bool isProcessing { get; private set; } = false;
        /// <summary>
        /// Set by PrepareToStopRecording; workers then check after each pass whether all actions
        /// have stopped recording.
        /// </summary>
        [IgnoreMember]
        protected bool isPendingStop { get; private set; } = false;

        /// <summary>
        /// Signaled when there is nothing to record or when a worker sees that processing is
        /// finished; StopRecording waits on it.
        /// </summary>
        [IgnoreMember]
        internal AutoResetEvent recordingEvent { get; private set; } = new(false);

        [IgnoreMember]
        private TimeLong startLocalTime = TimeLong.zero;
        /// <summary>
        /// Its duration is the cutoff for late frames in InputDeviceJobsProcessing and the length
        /// passed when a recording is applied to a new layer.
        /// </summary>
        [IgnoreMember]
        private RecordingDurationProvider recordingDuration = null;
        

        [IgnoreMember]
        public TimeLong lastProcessedTime = TimeLong.zero;
        [IgnoreMember]
        public TimeLong lastTimeStamp = TimeLong.zero;

        [IgnoreMember]
        private List<string> inputDevicesIDs = new();
        /// <summary>
        /// Holds the devices accepted by StartRecording; a device's position in this list decides
        /// which thread drains it.
        /// </summary>
        [IgnoreMember]
        private List<LiveInputFrameBuffer> inputDevicesJobs = new();
        [IgnoreMember]
        private readonly object inputDevicesJobsLock = new();

        private ILogger logger;

        public class TemplateRecordData
        {
            public BaseLiveAction action { get; private set; }
            public World newton { get; private set; }
        }

        public WorldRecorder(ILogger logger, RecordingDurationProvider recordingDuration,
            TimeLong startLocalTime)
        {
            this.logger = logger.ForContext<WorldRecorder>();
            this.startLocalTime = startLocalTime;
            this.recordingDuration = recordingDuration;
        }

        public int GetInputDeviceCount() => inputDevicesIDs.Count;
        /// <summary>
        /// Sums the pending jobs of the accepted devices only, not of every device passed to
        /// StartRecording.
        /// </summary>
        public int GetJobsCount()
        {
            int jobsCount = 0;
            lock (inputDevicesJobsLock)
            {
                foreach (var jobs in inputDevicesJobs)
                {
                    jobsCount += jobs.GetPendingJobsCount();
                }
            }
            return jobsCount;
        }

        // having a separete thread just for initial grab to make frames is not really useful using up a thread, but usefull for stopping
        public void StartRecording(World originWorld, List<LiveInputFrameBuffer> inputDevices)
        {
            recorderWorld = originWorld;
            isPendingStop = false;
            recordingEvent.Reset();
            // Three events are always created, even when fewer threads run; thread i waits only on
            // event i.
            recorderResetEvents = new AutoResetEvent[NUMBER_OF_THREADS]
            {
                new AutoResetEvent(false),
                new AutoResetEvent(false),
                new AutoResetEvent(false)
            };
            // A new list on each start, so devices from an earlier recording are not drained
            // again.
            inputDevicesJobs = new();

            int numberOfInputDeviecesHaveToBeRecorded = 0;

            //Initialize and quickly register live action in the post processing queue for all the frames that are ready in histoyr frames
            foreach (var inputDevice in inputDevices)
            {
                var liveAction = originWorld.GetLiveActionByDeviceID(inputDevice.deviceID);

                // A device is skipped if it has no live action, the action is not manually paired,
                // the action has no recorded action, or the action has its own solver.
                if (liveAction == null || !originWorld.IsLiveActionManuallyPaired(liveAction) || !liveAction.HasRecordedAction()) continue;

                if (liveAction.hasOwnSolver) continue;

                // Waits for the action's frame cache before any frame is recorded into it.
                liveAction.WaitForPreparingFrameCache();

                inputDevicesJobs.Add(inputDevice);
                
                inputDevice.SetSyncedEntityAndAction(liveAction.GetSyncedLiveEntity(), liveAction);

                var recordingBaseTimestamp = liveAction.recordingBaseTimestamp;
                // History is taken from the action's base timestamp, and each frame is recorded at
                // its timestamp minus that base, so the first replayed frame is near zero.
                var historyFrames = inputDevice.GetHistoryFrames(recordingBaseTimestamp);

                foreach (var frame in historyFrames)
                {
                    // The synced entity's input component is updated before each frame is
                    // recorded.
                    inputDevice.UpdateLiveInputComponentAndFrame(liveAction.GetSyncedLiveEntity());
                    liveAction.RecordInputFrameDirect(frame, frame.TimeStamp - recordingBaseTimestamp);
                }

                //Manually call the recording events once everything been inserted into the action layer
                liveAction.OnUpdateFromLatestLiveFrame();

                //letting it here for all live actions even if they aren't configured, in case we decide to dynamically assign it
                if (liveAction.GetSyncedLiveEntity().TryGetComponentWithInterface<BaseLiveInputComponent>(
                        out var inputComponent))
                {
                    // Only runs when the synced entity has a BaseLiveInputComponent.
                    recorderWorld.UpdateCoilProFromLiveInput(inputComponent, liveAction);
                }

                numberOfInputDeviecesHaveToBeRecorded++;
            }
            
            // For example, five accepted devices give three threads, two give two, and zero give
            // none.
            var numberOfThreads = Math.Min(NUMBER_OF_THREADS, numberOfInputDeviecesHaveToBeRecorded);

            if (numberOfThreads == 0)
            {
                // With nothing to record, the event is signaled at once so StopRecording does not
                // wait; isProcessing stays false, so AddJob does nothing.
                recordingEvent.Set();
                return;
            }

            recorderThreads = new Thread[numberOfThreads];

            //start the threads
            for (int i = 0; i < numberOfThreads; i++)
            {
                // The loop variable is copied so that each lambda captures its own index instead
                // of the shared loop variable.
                int threadId = i;
                recorderThreads[threadId] = new Thread(() =>
                {
                    InputDeviceJobsProcessing(threadId, recorderResetEvents[threadId]);
                });
            }

            // Set before the threads start so their loops do not exit on the first check.
            isProcessing = true;
            foreach (var thread in recorderThreads)
            {
                // Background threads do not keep the process alive if StopRecording is never
                // called.
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public void AddJob(string deviceID)
        {
            if (!isProcessing) return;

            // A device that was not accepted in StartRecording is ignored.
            var index = inputDevicesJobs.FindIndex(e => e.deviceID == deviceID);
            if (index < 0) return;

            // For example, with three threads the device at index 4 belongs to thread 1.
            var assignedThreadId = index % recorderThreads.Length;

            // The AutoResetEvent lets that thread's 10 ms wait return early; the thread drains
            // every ready device it owns, not just this one.
            recorderResetEvents[assignedThreadId].Set();
        }

        public void PrepareToStopRecording()
        {
            // Only raises the flag; workers clear isProcessing themselves once
            // CheckIfProcessingIsFinished returns true.
            isPendingStop = true;
        }

        public void StopRecording()
        {
            // Waits at most one second; on timeout the flag is cleared anyway, so workers leave
            // their loop after the current pass.
            recordingEvent.WaitOne(1000);

            if (isProcessing)
            {
                // before exiting the recorder thread, tell it that we want to exit now
                isProcessing = false;
            }
            

            if (recorderThreads != null)
            {
                foreach (var thread in recorderThreads)
                {
                    // Blocks until each worker has returned from InputDeviceJobsProcessing.
                    thread.Join();
                }
            }

            recorderThreads = null;
            recorderWorld = null;
        }
        
        
        public void ApplyRecordedLiveLayerIntoANewLayer(BaseTimeActionLayer liveClipLayer, ActorClip newActorClip)
        {
            var processingClock = Stopwatch.StartNew();
            var liveAction = liveClipLayer.typedAction as BaseLiveAction;

            // When liveAction is null, the ?. expression is null, which does not equal false, so
            // control falls through to the final error branch.
            if (liveAction?.IsRecordedActionNotEmpty() == false)
            {
                logger.Warning($"Recorded action for {liveAction} is empty and will be excluded from the recorded clip.");
            }
            else if (liveAction != null)
            {
                // The new layer takes the live action's name and is added to the clip before the
                // recorded data is copied into it.
                var tempLayer = new TimeActionInstanceLayer(liveAction.name);
                newActorClip.AddLayer<TimeActionInstanceLayer>(tempLayer);

                var newAction = tempLayer.typedAction;
                // Indexing [0] requires the new action to have at least one animatable.
                newAction.animatables[0].target.component = newActorClip.mainTarget.component;

                liveAction.ApplyRecordedActionIntoANewLayerAction(newActorClip, tempLayer, newAction, recordingDuration.duration);
                
                tempLayer.CloneAnimatables(liveClipLayer); //recheck to see if the animatable are the same

                logger.Information($"Apply Recorded Action {liveAction.name} time - {processingClock.ElapsedMilliseconds} ms");
            }
            else
            {
                // If this is hit, recording was not recorded due to a hard to track bug somewhere in the data chain. Fix that instead of masking it.
                logger.Error($"Not able to apply recording into a new layer: {liveAction}:{liveAction?.HasRecordedAction().ToString() ?? "<NULL>"}:{liveAction?.IsRecordedActionNotEmpty().ToString() ?? "<NULL>"}");
            }
        }
        
        /// <summary>
        /// With three threads, thread 0 owns the devices at indices 0, 3, 6, and so on.
        /// </summary>
        private bool IsThreadDataReady(int id)
        {
            // A thread is ready when any device assigned to it has data. An idle device does not
            // stop the other devices of the thread.
            for (int i = 0; i < inputDevicesJobs.Count; i++)
            {
                var assignedThreadId = i % recorderThreads.Length;
                if (assignedThreadId != id)
                {
                    continue;
                }

                if (inputDevicesJobs[i].IsDataReady())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Devices without a synced action are ignored, so an empty list counts as finished.
        /// </summary>
        private bool CheckIfProcessingIsFinished()
        {
            for (int i = 0; i < inputDevicesJobs.Count; i++)
            {
                var currentInputDeviceJob = inputDevicesJobs[i];

                if (currentInputDeviceJob.syncedLiveAction == null) continue;

                var liveAction = currentInputDeviceJob.syncedLiveAction;
                if (liveAction.isRecording)
                    return false;
            }

            return true;
        }

        private void InputDeviceJobsProcessing(int id, AutoResetEvent dataEvent)
        {
            while (isProcessing)
            {
                if (!IsThreadDataReady(id))
                {
                    // WaitOne returns true when AddJob signals and false after 10 ms; the stop
                    // check below runs only after a 10 ms timeout.
                    bool isTimedout = dataEvent.WaitOne(10);
                    if (!isTimedout && isPendingStop)
                    {
                        if (CheckIfProcessingIsFinished())
                        {
                            isPendingStop = false;
                            isProcessing = false;
                            recordingEvent.Set();
                        }
                    }

                    continue;
                }

                for (int i = 0; i < inputDevicesJobs.Count; i++)
                {
                    var assignedThreadId = i % recorderThreads.Length;
                    if (assignedThreadId != id)
                    {
                        continue;
                    }

                    var inputDevice = inputDevicesJobs[i];

                    if (!inputDevice.IsDataReady() || inputDevice.syncedLiveAction == null) continue;
                    
                    var liveAction = inputDevice.syncedLiveAction;

                    // Frames of an action that is not recording stay queued because SwapQueues is
                    // not called for it.
                    if (!liveAction.isRecording) continue;
                    
                    inputDevice.SwapQueues();

                    int readQueueCount = inputDevice.GetReadQueueCount();
                    for (int j = 0; j < readQueueCount; j++)
                    {
                        var frame = inputDevice.GetReadQueueFrameByIndex(j);
                        bool isBeforeRecordingStart = false;

                        // For example, a frame at 10.2 s with a base of 10.0 s is recorded at 0.2
                        // s, while one at 9.9 s is clamped to zero, flagged, and then not
                        // recorded.
                        var currentTime = frame.TimeStamp - liveAction.recordingBaseTimestamp;
                        if (currentTime < TimeLong.zero)
                        {
                            //Hardware device timestamp began before local recording start time, so we use zero to start it
                            isBeforeRecordingStart = true;
                            currentTime = TimeLong.zero;
                        }
                        
                        // A frame past the duration while the action is pending stop ends that
                        // action's recording: the rest of this read queue is skipped by the break
                        // below.
                        if (liveAction.recordingPhase == BaseLiveAction.RecordingPhase.PendingStop &&
                            currentTime > recordingDuration.duration)
                        {
                            TimeLong lastValidTimestamp = liveAction.LastHardwareTimestamp - liveAction.recordingBaseTimestamp;
                            // For example, with a duration of 5.0 s, a last valid frame at 4.9 s
                            // and this frame at 5.3 s, coeff is 0.1 / 0.4 = 0.25, and the frame is
                            // recorded at 5.0 s with that factor; if the last valid time is not
                            // positive, coeff is 0 and no final frame is written.
                            double coeff = lastValidTimestamp > TimeLong.zero ? (recordingDuration.duration - lastValidTimestamp).GetSecondsDouble() / (currentTime  - lastValidTimestamp).GetSecondsDouble() : 0;

                            // because we don't know the refresh rate of this device, we should lerp a bit to the final frame,
                            // otherwise the final frame might be missing if timeStamps are far off
                            if (coeff > 0)
                            {
                                inputDevice.UpdateLiveInputComponentAndFrame(liveAction.GetSyncedLiveEntity());
                                liveAction.RecordInputFrameDirect(frame, recordingDuration.duration, coeff);
                            }
                            liveAction.SetRecordingPhase(BaseLiveAction.RecordingPhase.NoRecording);
                            break;
                        }

                        if (!isBeforeRecordingStart)
                        {
                            // Moves the average halfway toward the latest step, so an average of
                            // 0.02 s and a step of 0.04 s give 0.03 s; it must run before
                            // LastHardwareTimestamp is overwritten on the next line.
                            liveAction.averageRealHardwareStep = Mathf.Lerp(liveAction.averageRealHardwareStep,
                                (frame.TimeStamp - liveAction.LastHardwareTimestamp).GetSeconds(), 0.5f);
                            liveAction.LastHardwareTimestamp = frame.TimeStamp;
                            liveAction.LastSystemAlignedStamp = liveAction.LastSystemTimestamp;
                            inputDevice.UpdateLiveInputComponentAndFrame(liveAction.GetSyncedLiveEntity());
                            liveAction.RecordInputFrameDirect(frame, currentTime);
                        }
                    }
                    
                    //	Manually call the recording events once everything been inserted into the action layer
                    liveAction.OnUpdateFromLatestLiveFrame();

                    // Same input-component update that StartRecording does after replaying
                    // history.
                    if (inputDevice.syncedLiveEntity.
                            TryGetComponentWithInterface<BaseLiveInputComponent>(out var bodyInputComponent))
                    {
                        recorderWorld.UpdateCoilProFromLiveInput(bodyInputComponent, liveAction);
                    }
                }

                // Checked after a working pass too, so a thread that always has data can still
                // finish.
                if (isPendingStop)
                {
                    if (CheckIfProcessingIsFinished())
                    {
                        isPendingStop = false;
                        isProcessing = false;
                        recordingEvent.Set();
                    }
                }
            }

            // Reached once isProcessing is false, whether it was cleared by a worker or by
            // StopRecording.
            logger.Information($"input device jobs processing for {id} is finished");
        }
    }
}
