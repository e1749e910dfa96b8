/*
 * Base for scene objects: a serialized name and guid plus a syncing state. SetIsSyncing,
 * SetSyncingComplete and SetSyncingFailed each update isSyncing and isSyncingFailed under one lock
 * and raise onSyncingChanged with the new isSyncing value.
 */
using System;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Entities.Persistence;
using Entities.Synchronization;

namespace Entities
    {
    [MessagePackObject]
    public abstract class SceneElement : ISceneElement, IHaveGuid, IHaveSyncing
    {
        [Key("name")]
        [ExposedProperty("Name", false, false)]
        public virtual string name { get; set; }

        [Key("guid")]
        public Guid guid { get; set; }

        internal event EventHandler<Guid> onGuidChange;

        #region Syncable

        public event EventHandler<bool> onSyncingChanged;

        [IgnoreMember]
        public bool isSyncing { get; private set; }

        [IgnoreMember]
        public bool isSyncingFailed { get; private set; }

        [IgnoreMember]
        private readonly object isSyncingListenerLock = new object();

        public SceneElement()
        {
            // A guid is generated on construction; the Guid overload uses the given one instead.
            guid = GuidFactory.GenerateUniqueGuid();
        }

        public SceneElement(Guid guid)
        {
            this.guid = guid;
        }

        public void ChangeId(Guid newGuid)
        {
            guid = newGuid;
            // Raised after guid already holds the new value.
            onGuidChange?.Invoke(this, newGuid);
        }
        
        public void SetIsSyncing(bool value)
        {
            lock (isSyncingListenerLock)
            {
                isSyncing = value;
                // Passing true clears an earlier failure, while passing false leaves
                // isSyncingFailed as it is. For example, after SetSyncingFailed, calling
                // SetIsSyncing(false) keeps IsSyncingComplete false.
                if (value) isSyncingFailed = false;
                // Handlers run while the lock is held, so another thread's state change waits
                // until they return.
                onSyncingChanged?.Invoke(this, isSyncing);
            }
        }

        /// <summary>
        /// True only when not syncing and no failure has been recorded since the last
        /// SetIsSyncing(true) or SetSyncingComplete.
        /// </summary>
        public bool IsSyncingComplete() => !isSyncing && !isSyncingFailed;

        public void SetSyncingComplete()
        {
            lock (isSyncingListenerLock)
            {
                isSyncing = false;
                isSyncingFailed = false;
                onSyncingChanged?.Invoke(this, isSyncing);
            }
        }
        public void SetSyncingFailed()
        {
            lock (isSyncingListenerLock)
            {
                isSyncing = false;
                isSyncingFailed = true;
                onSyncingChanged?.Invoke(this, isSyncing);
            }
        }

        #endregion
    }
}
