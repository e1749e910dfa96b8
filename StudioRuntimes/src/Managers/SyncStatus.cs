namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Overall sync and connection state shown to the user.
    /// </summary>
    public enum SyncStatus
    {
        Online,
        Offline,
        Syncing,
        Error
    }
}
