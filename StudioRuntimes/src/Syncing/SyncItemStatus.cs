namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Progress state of one syncing item or scene.
    /// </summary>
    public enum SyncItemStatus
    {
        Pending,
        InProgress,
        Completed,
        Skipped,
        Failed
    }
}
