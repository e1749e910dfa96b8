/*
 * Dashboard entry for one project or scene in a sync run. It holds a pair status fixed at
 * construction, plus a status and error that change through SetStatus and are announced via
 * onStatusUpdated.
 */
using System;
using GarmeDor.models;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.Syncing
{

    public class SyncingDashboardItem
    {
        public event EventHandler<SyncItemStatus> onStatusUpdated;

        /// <summary>
        /// Returns Scene when one is set, otherwise Project; the result is null only if both are
        /// null.
        /// </summary>
        public RmpAssetBase GetRmpAssetBase()
        {
            return Scene ?? (RmpAssetBase)Project;
        }

        public RmpProject Project { get; }

        public RmpScene Scene { get; }

        /// <summary>
        /// Status of the item
        /// </summary>
        public SyncItemStatus status { get; private set; }

        public SyncPairStatus PairStatus { get; }

        public Exception Error { get; private set; }

        public SyncingDashboardItem(RmpProject project, RmpScene scene, SyncItemStatus status, SyncPairStatus pairStatus)
        {
            Project = project;
            Scene = scene;
            this.status = status;
            PairStatus = pairStatus;
        }
        /// <summary>
        /// Omitting error resets Error to null. The event carries only the status, so handlers read
        /// Error from the sender.
        /// </summary>
        public void SetStatus(SyncItemStatus status, Exception error = null)
        {
            this.status = status;
            Error = error;
            onStatusUpdated?.Invoke(this, status);
        }
    }
}
