/*
 * Exposes a scene sync's events, start and completion each naming the scene, and the EventList of
 * scenes.
 */
using System;
using Entities.Abstractions.Generics;

namespace StudioRuntimes.Syncing
{
    public interface ISceneSyncing
    {
        event EventHandler<SyncingSceneStartedArgs> onSyncingStarted;
        event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        event EventHandler<SyncingSceneCompletedArgs> onSyncingCompleted;

        EventList<SyncedScene> scenes { get; }
    }
}
