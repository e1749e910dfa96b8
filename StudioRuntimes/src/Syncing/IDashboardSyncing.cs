/*
 * Exposes a dashboard sync's start, progress and completion events and the EventList of items
 * being synced.
 */
using System;
using Entities.Abstractions.Generics;

namespace StudioRuntimes.Syncing
{
    public interface IDashboardSyncing
    {
        event EventHandler onSyncingStarted;
        event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        event EventHandler<SyncingDashboardCompletedArgs> onSyncingCompleted;

        EventList<SyncingDashboardItem> syncingItems { get; }
    }
}
