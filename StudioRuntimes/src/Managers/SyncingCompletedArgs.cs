using System;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// One syncer finished: which one, how long it ran, and its error when it failed.
    /// </summary>
    public class SyncingCompletedArgs : EventArgs
    {
        public SyncerType syncerType { get; }
        public long elapsedMilliseconds { get; }
        public bool success { get; }
        public Exception error { get; }

        public SyncingCompletedArgs(SyncerType syncerType, long elapsedMilliseconds, bool success, Exception error)
        {
            this.syncerType = syncerType;
            this.elapsedMilliseconds = elapsedMilliseconds;
            this.success = success;
            this.error = error;
        }
    }
}
