/*
 * Start, progress and completion events of a team sync; completion carries any error.
 */
using System;

namespace StudioRuntimes.Syncing
{
    public interface ITeamSyncing
    {
        event EventHandler onSyncingStarted;
        event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        event EventHandler<SyncingTeamCompletedArgs> onSyncingCompleted;
    }
}
