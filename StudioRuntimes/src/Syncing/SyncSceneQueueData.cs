/*
 * Holds one scene sync request as values fixed at construction, together with a SyncQueuedJob made
 * for each instance. Callers that omit the last two arguments get a request that does not stop on
 * remote changes and reports no progress. Progress is then null and must be checked before use.
 */
using System;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// One queued scene sync request.
    /// </summary>
    public class SyncSceneQueueData
    {
        public SceneAPI SceneAPI { get; }
        public TeamId teamId { get; }
        public ProjectId projectId { get; }
        public SceneId sceneId { get; }
        public bool TriggerSceneSync { get; }
        public bool StopOnRemoteChanges { get; }
        public IProgress<SyncProgressEventArgs> Progress { get; }
        public SyncQueuedJob Job { get; } = new SyncQueuedJob();

        public SyncSceneQueueData(SceneAPI sceneAPI, TeamId teamId, ProjectId projectId, SceneId sceneId, bool triggerSceneSync,
            bool stopOnRemoteChanges = false, IProgress<SyncProgressEventArgs> progress = null)
        {
            SceneAPI = sceneAPI;
            this.teamId = teamId;
            this.projectId = projectId;
            this.sceneId = sceneId;
            TriggerSceneSync = triggerSceneSync;
            StopOnRemoteChanges = stopOnRemoteChanges;
            Progress = progress;
        }
    }
}
