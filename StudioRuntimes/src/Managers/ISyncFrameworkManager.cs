using System;
using Entities.Abstractions.Generics;
using StudioRuntimes.Syncing;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Declares the sync state shown to users: status, token expiry, nullable last sync time,
    /// dashboard and scene syncing lists, and events for connection, progress and each finished
    /// syncer.
    /// </summary>
    public interface ISyncFrameworkManager
    {
        event EventHandler<ConnectionStatusChangedEventArgs> onConnectionStateChanged;
        event EventHandler<SyncProgressChangedEventArgs> onSyncProgressUpdated;
        event EventHandler<SyncingCompletedArgs> onSyncingCompleted;

        SyncStatus syncStatus { get; }

        DateTime GetTokenExpirationDate();
        DateTime? GetLastSyncedDate();
        EventList<SyncingDashboardItem> GetDashboardSyncingItems();
        EventList<SyncedScene> GetSceneSyncingData();
    }
}
