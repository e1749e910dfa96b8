namespace StudioRuntimes.Syncing.Pair
{
    /// <summary>
    /// How the local and the online copy of one asset differ.
    /// </summary>
    public enum SyncPairStatus
    {
        Invalid,
        UpToDate,
        New,
        NewLocal,
        NewOnline,
        ModifiedLocal,
        ModifiedOnline,
        ModifiedLocalDiff,
        ModifiedOnlineDiff,
        DeletedLocal,
        DeletedOnline,
        PermanentlyDeletedOnline,
        OutOfSync,
        PendingUpload,
        PendingDownload
    }
}
