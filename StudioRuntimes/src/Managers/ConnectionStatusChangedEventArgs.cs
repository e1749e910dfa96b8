/*
 * Event data carrying one SyncStatus value, set once in the constructor and read-only afterwards.
 */
using System;

namespace StudioRuntimes.Managers;

public class ConnectionStatusChangedEventArgs : EventArgs
{
    public SyncStatus status { get; }

    public ConnectionStatusChangedEventArgs(SyncStatus newStatus)
    {
        status = newStatus;
    }
}
