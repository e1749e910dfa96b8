namespace StudioRuntimes.FileAPI
{
    /// <summary>
    /// Sync state of one stored property change, stored as its number (the 1.1 migration writes 0
    /// for changes not yet synced and 1000 for synced ones). A new change is Pending, which is the
    /// NotSynced state that the next sync claims.
    /// </summary>
    public enum SyncingStatus
    {
        NotSynced = 0,
        Pending = NotSynced,
        Syncing = 1,
        Done = 1000
    }
}
