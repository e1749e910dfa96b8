/*
 * Tracks one scene asset during a sync. It holds the fixed pair status, a status and error that
 * SetStatus changes and announces through onStatusUpdated, and a SyncingItemProgress created per
 * item.
 */
using System;
using GarmeDor.models;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.Syncing
{
    public class SyncingSceneItem
    {
        public event EventHandler<SyncItemStatus> onStatusUpdated;

        public RmpSceneAssetBase RmpSceneAsset { get; private set; }

        /// <summary>
        /// Status of the item
        /// </summary>
        public SyncItemStatus status { get; private set; }

        public SyncPairStatus PairStatus { get; }

        public Exception Error { get; private set; }

        public SyncingItemProgress Progress { get; set; }

        public SyncingSceneItem(RmpSceneAssetBase rmpSceneAsset, SyncItemStatus status, SyncPairStatus pairStatus)
        {
            RmpSceneAsset = rmpSceneAsset;
            this.status = status;
            PairStatus = pairStatus;
            Progress = new SyncingItemProgress();
        }
        /// <summary>
        /// Error is replaced on every call, so omitting it clears any earlier error before handlers
        /// run.
        /// </summary>
        public void SetStatus(SyncItemStatus status, Exception error = null)
        {
            this.status = status;
            Error = error;
            onStatusUpdated?.Invoke(this, status);
        }
    }
}
