/*
 * Carries one snapshot of sync progress to event handlers: a progress value, the total and synced
 * item counts, and the current speed, all set in the constructor and read-only outside the class.
 */
using System;

namespace StudioRuntimes.Managers;

public class SyncProgressChangedEventArgs : EventArgs
{
    public float progress { get; private set; }
    public int totalItemsToSync { get; private set; }
    public int itemsSynced { get; private set; }
    public float currentSyncSpeed { get; private set; }

    public SyncProgressChangedEventArgs(float progress, int totalItemsToSync, int itemsSynced, float currentSyncSpeed)
    {
        this.progress = progress;
        this.totalItemsToSync = totalItemsToSync;
        this.itemsSynced = itemsSynced;
        this.currentSyncSpeed = currentSyncSpeed;
    }
}
