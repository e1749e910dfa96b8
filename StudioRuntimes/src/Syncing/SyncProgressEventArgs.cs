using System;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Progress of a sync pass, 0 to 1, with an optional title of the current step.
    /// </summary>
    public class SyncProgressEventArgs : EventArgs
    {
        public string Title { get; }
        public float Percent { get; }

        public SyncProgressEventArgs(float percent) : this(null, percent)
        {
        }

        public SyncProgressEventArgs(string title, float percent)
        {
            Title = title;
            Percent = percent;
        }
    }
}
