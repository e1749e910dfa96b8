using System;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// A team presets sync pass ended; error is null when it succeeded.
    /// </summary>
    public class SyncingTeamCompletedArgs : EventArgs
    {
        public Exception error { get; }

        public SyncingTeamCompletedArgs(Exception error)
        {
            this.error = error;
        }
    }

    /// <summary>
    /// A dashboard sync pass ended; error is null when it succeeded.
    /// </summary>
    public class SyncingDashboardCompletedArgs : EventArgs
    {
        public Exception error { get; }

        public SyncingDashboardCompletedArgs(Exception error)
        {
            this.error = error;
        }
    }

    /// <summary>
    /// A scene sync pass ended; error is null when it succeeded.
    /// </summary>
    public class SyncingSceneCompletedArgs : EventArgs
    {
        public SyncedScene scene { get; }
        public Exception error { get; }

        public SyncingSceneCompletedArgs(SyncedScene scene, Exception error)
        {
            this.scene = scene;
            this.error = error;
        }
    }

    /// <summary>
    /// A scene sync pass started.
    /// </summary>
    public class SyncingSceneStartedArgs : EventArgs
    {
        public SyncedScene scene { get; }

        public SyncingSceneStartedArgs(SyncedScene scene)
        {
            this.scene = scene;
        }
    }
}
