/*
 * Holds a scene's sync state for observers. SyncedScene keeps the team, project and scene
 * identifiers, an EventList of per-asset SyncingSceneItem entries, and the current status and
 * error. SetSyncStatus changes the status and raises onSyncStatusChanged.
 */
using GarmeDor.models.ValueObjects;
using System;
using System.Collections.Generic;
using Entities.Abstractions.Generics;

namespace StudioRuntimes.Syncing
{
    public class SyncStatusChangedEventArgs : EventArgs
    {
        public SyncItemStatus Status { get; }
        public Exception Error { get; }

        /// <summary>
        /// Both values are fixed here, so every handler sees the status and error passed when the
        /// event was raised.
        /// </summary>
        public SyncStatusChangedEventArgs(SyncItemStatus status, Exception error)
        {
            Status = status;
            Error = error;
        }
    }

    public class SyncedScene
    {
        public event EventHandler<SyncStatusChangedEventArgs> onSyncStatusChanged;

        public TeamId teamId { get; }
        public ProjectId projectId { get; }
        public SceneId sceneId { get; }
        public SyncItemStatus Status { get; private set; }
        public Exception Error { get; private set; }
        public EventList<SyncingSceneItem> syncingItems { get; } = new EventList<SyncingSceneItem>();

        /// <summary>
        /// A null items argument leaves syncingItems empty. Error stays null until SetSyncStatus
        /// runs.
        /// </summary>
        public SyncedScene(TeamId teamId, ProjectId projectId, SceneId sceneId, SyncItemStatus status, IEnumerable<SyncingSceneItem> items = null)
        {
            this.teamId = teamId;
            this.projectId = projectId;
            this.sceneId = sceneId;
            Status = status;
            if(items != null)
                syncingItems.AddRange(items);
        }

        /// <summary>
        /// Both properties are assigned before the event fires, so a handler that reads this scene
        /// sees the new values. A null error clears an earlier one.
        /// </summary>
        public void SetSyncStatus(SyncItemStatus status, Exception error)
        {
            Status = status;
            Error = error;
            onSyncStatusChanged?.Invoke(this, new SyncStatusChangedEventArgs(Status, Error));
        }
    }
}
