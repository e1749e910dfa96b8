using Entities.Reflection;
using System.Collections.Generic;
using Entities.Animation.Actions.LiveActions;
using EntityTypes;
using Entities.Abstractions.Generics;
using EntityTypes.LiveInputFrames;
using Entities.Components;

namespace Entities.JalvorixCaptureTools.InputFrameBuffers
{
    /// <summary>
    /// Base class for input Frame buffers. Defines the common interface expected by jalvorix plugins.
    /// Used to poll data and also to set frames data as it arrives
    /// </summary>
    public abstract class LiveInputFrameBuffer
    {
        /// <summary>
        /// Plugin id for this type of devices
        /// </summary>
        public int pluginID { get; set; } = 0;

        /// <summary>
        /// A specific device id for this type of devices
        /// </summary>
        public string deviceID { get; set; } = "";

        /// <summary>
        /// Last timestamp register as a rewind
        /// </summary>
        public TimeLong lastRewindTimestamp { get; protected set; }

        /// <summary>
        /// Status of the buffer, usefull for some logic during input node processing
        /// </summary>
        public LiveInputFrameBufferStatus status { get; protected set; } = LiveInputFrameBufferStatus.NO_FRAMES;

        /// <summary>
        /// Does the buffer had any rewind this frame (this needs to be
        /// acknowledge externally after reaction, otherwise it will keep the
        /// value).
        /// </summary>
        public bool hasRewindTriggered { get; protected set; } = false;

        /// <summary>
        /// Counts every backward timestamp jump seen while continuity is enforced; it is never
        /// reset here.
        /// </summary>
        public int numberOfRewinds { get; protected set; } = 0;

        /// <summary>
        /// Points the live action live entity this buffer is serving data. This is mainly used to sync action timing (action time)
        /// with the one imposed by the device
        /// </summary>
        public Entity syncedLiveEntity { get; private set; } = null;

        /// <summary>
        /// Related action on a device that is synced with this buffer
        /// </summary>
        public BaseLiveAction syncedLiveAction { get; private set; } = null;

        /// <summary>
        /// The double buffer could be swapped externally by the scene manager at start of each frame
        /// index 0: read, index 1: write
        /// </summary>
        protected int readQueueIndex { get; set; } = 0;

        /// <summary>
        /// Should we ensure the timestamp of the frames is continous.
        /// </summary>
        protected bool ensureTimestampContinuity { get; set; } = true;

        /// <summary>
        /// For making sure there is time continuity (critical for PlayableAnimation usage)
        /// </summary>
        protected TimeLong previousTimestamp {  get; set; } = TimeLong.maxTime;

        /// <summary>
        /// Offset of timestamps
        /// </summary>
        protected TimeLong timeOffset { get; set; } = TimeLong.zero;

        /// <summary>
        /// Lock object that governs read/write access to the queues
        /// </summary>
        protected readonly object writeQueueLock = new object();

        public LiveInputFrameBuffer(int pluginID, string deviceID, bool ensureTimestampContinuity = true)
        {
            this.pluginID = pluginID;
            this.deviceID = deviceID;
            this.ensureTimestampContinuity = ensureTimestampContinuity;
        }
        
        public void SetSyncedEntityAndAction(Entity syncedEntity,BaseLiveAction liveAction)
        {
            this.syncedLiveEntity = syncedEntity;
            this.syncedLiveAction = liveAction;
        }

        public bool UpdateLiveInputComponentAndFrame(Entity rootEntity)
        {
            // A history frame must exist before a component can be built; without one, the status
            // reports NO_FRAMES.
            if (HasHistoryFrames()==false) // history frames need to come from a definition frame, if this is missing, the source data is corrupt
            {
                status = LiveInputFrameBufferStatus.NO_FRAMES;
                return false;
            }

            bool updateSuccessful = OnUpdateLiveInputComponentAndFrame(rootEntity, GetLatestHistoryFrame());

            if (updateSuccessful == false)
            {
                // History exists but the subclass could not apply it, which is reported as a
                // missing definition frame.
                status = LiveInputFrameBufferStatus.MISSING_DEFINITION_FRAME;
                return false;
            }

            status = LiveInputFrameBufferStatus.OK;
            return true;
        }

        /// <summary>
        /// Specific entity configuration according to a frame. A specific live input component is aded
        /// to the rootEntity
        /// </summary>
        protected abstract bool OnUpdateLiveInputComponentAndFrame(Entity rootEntity, BaseLiveInputFrame frame);

        public abstract Entity CreateLiveInputRoot();

        /// <summary>
        /// If data is ready in the queue
        /// </summary>
        public abstract bool IsDataReady();

        /// <summary>
        /// How many queue jobs there are
        /// </summary>
        public abstract int GetPendingJobsCount();

        /// <summary>
        /// Swap the double buffer
        /// </summary>
        public abstract void SwapQueues();

        /// <summary>
        /// The number of elements in the read queue
        /// </summary>
        public abstract int GetReadQueueCount();

        /// <summary>
        /// A locker can only access one index per frame, no writing will occur while locked
        /// </summary>
        public abstract BaseLiveInputFrame GetReadQueueFrameByIndex(int i);

        public abstract bool HasHistoryFrames();

        public abstract BaseLiveInputFrame GetLatestHistoryFrame();

        public abstract List<BaseLiveInputFrame> GetHistoryFrames(TimeLong hwTime);
    }


    /// <summary>
    /// A work horse for buffering input. It will create a queue for each state (spare and production) 
    /// and wil allow you to quickly swap queues. 
    /// </summary>
    public abstract class TypedLiveInputFrameBuffer<DataFrameType> : LiveInputFrameBuffer where DataFrameType : BaseLiveInputFrame, ICopyable, new()
    {
        /// <summary>
        /// Spare and read queue
        /// </summary>
        private readonly CyclicQueue<DataFrameType>[] queues = new CyclicQueue<DataFrameType>[2];

        /// <summary>
        /// The history keeps the last 64 frames apart from the swapped queues, so reads still work
        /// after a swap clears a queue.
        /// </summary>
        private readonly CyclicQueue<DataFrameType> history = new CyclicQueue<DataFrameType>(64,true);

        /// <summary>
        /// Used every now and then to ensure there is always an updated copy of a frame: we create 2 queues, but we want the history of frames in case
        /// there is a extreme timing issue that make the history queue run dry, so that also must be kept updated
        /// </summary>
        private DataFrameType definitionFrame = default(DataFrameType);

        public TypedLiveInputFrameBuffer(int pluginID, string deviceID, bool ensureTimestampContinuity = true):base(pluginID,deviceID, ensureTimestampContinuity) {
            queues[0] = new CyclicQueue<DataFrameType>(64, true);
            queues[1] = new CyclicQueue<DataFrameType>(64, true);
        }

        public override bool IsDataReady()
        {
            // Checks the write queue, which holds frames that have arrived since the last swap.
            return queues[(readQueueIndex + 1) % 2].IsDataReady();
        }

        public override int GetPendingJobsCount()
        {
            return queues[(readQueueIndex + 1) % 2].GetCount();
        }
       
        /// <summary>
        /// The frame is swapped into the queue by ref, so the caller gets a different instance
        /// back. History gets a copy first because the caller's instance is reused after the
        /// exchange.
        /// </summary>
        public void SetDeserializedFrameExchange(ref DataFrameType deserializedFrame)
        {
            if (ensureTimestampContinuity)
            {
                // This runs outside the lock, so the offset state expects one writer thread.
                EnsureTimestampContinuity(deserializedFrame);
            }

            lock (writeQueueLock)
            {
                // always stores the last history for later retrieval
                history.AddCopy(deserializedFrame);
                queues[(readQueueIndex + 1) % 2].AddExchange(ref deserializedFrame);
            }
        }

        public void SetDefinitionFrame(DataFrameType deserializedFrame)
        {
            this.definitionFrame = deserializedFrame;
        }

        public DataFrameType GetDefinitionFrame()
        {
            return this.definitionFrame;
        }

        public DataFrameType GetLatestLiveFrameTyped()
        {
            return queues[(readQueueIndex + 1) % 2].GetLast();
        }

        public DataFrameType GetLatestReadFrame()
        {
            return queues[readQueueIndex].GetLast();
        }

        public DataFrameType GetFirstReadFrame()
        {
            return queues[readQueueIndex].GetFirst();
        }

        public override void SwapQueues()
        {
            // Under the lock the write queue becomes the read queue, and the old read queue is
            // cleared to take new writes.
            lock (writeQueueLock)
            {
                var old = readQueueIndex;
                readQueueIndex = (readQueueIndex + 1) % 2;
                queues[old].Clear();
            }
        }
        public CyclicQueue<DataFrameType> GetReadQueue()
        {
            return queues[readQueueIndex];
        }

        public override int GetReadQueueCount()
        {
            return GetReadQueue().GetCount();
        }

        public override BaseLiveInputFrame GetReadQueueFrameByIndex(int i)
        {
            return GetReadQueue().GetByIndex(i) as BaseLiveInputFrame;
        }

        public override bool HasHistoryFrames()
        {
            return history.IsDataReady(); 
        }

        public override BaseLiveInputFrame GetLatestHistoryFrame()
        {
            lock (writeQueueLock)
            {
                return history.GetLast() as BaseLiveInputFrame;
            }
        }

         /// <summary>
         /// Returns frames with a timestamp at or after hwTime. The count is taken before the lock,
         /// so frames added in between are not seen.
         /// </summary>
         public override List<BaseLiveInputFrame> GetHistoryFrames(TimeLong hwTime)
        {
            var count = history.GetCount();
            var results = new List<BaseLiveInputFrame>(count);
            lock (writeQueueLock)
            {
                for (int i=0;i<count;i++)
                {
                    if (((BaseLiveInputFrame)history.GetByIndex(i)).TimeStamp >= hwTime)
                    {
                        results.Add(history.GetByIndex(i) as BaseLiveInputFrame);
                    }
                }
            }
            return results;
        }
        
        /// <summary>
        /// Ensure time continuity checking how many rewinds was done.
        /// When it finds one it will create an extra offset
        /// </summary>
        /// <param name="hubFrame"></param>
        private void EnsureTimestampContinuity(DataFrameType hubFrame)
        {
            // The raw device time is kept so the next comparison is made against device time, not
            // against the shifted time.
            TimeLong timeStamp = hubFrame.TimeStamp;

            hasRewindTriggered = false;

            // maxTime marks "no frame yet"; the first frame sets the baseline with no offset.
            if (previousTimestamp == TimeLong.maxTime)
            {
                previousTimestamp = hubFrame.TimeStamp;
                timeOffset = TimeLong.zero;
            }
            else
            {
                if (previousTimestamp > hubFrame.TimeStamp)
                {
                    // On a rewind the offset grows by the size of the jump plus one frame time.
                    // Example: previous 10.0 s, new 0.0 s, at 60 fps the offset grows by about
                    // 10.0167 s, so output time stays strictly increasing.
                    timeOffset = timeOffset + previousTimestamp - hubFrame.TimeStamp + defaultProductFrameTime;
                    numberOfRewinds++;
                    lastRewindTimestamp = previousTimestamp;
                    hasRewindTriggered = true;
                }

                hubFrame.TimeStamp += timeOffset;
                previousTimestamp = timeStamp;
            }
        }

        protected abstract TimeLong defaultProductFrameTime { get; }
    }
}
