/*
 * Packs the identifiers of one dashboard sync request into values fixed at construction. A
 * SyncQueuedJob is made along with each request, so a queue entry and its job are created together
 * and stay paired.
 */
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Dashboard;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// One queued dashboard sync request; a null DashboardAPI means the default local one.
    /// </summary>
    public class SyncDashboardQueueData
    {
        public DashboardAPI DashboardAPI { get; }
        public TeamId teamId { get; }
        public ProjectId projectId { get; }
        public SceneId sceneId { get; }
        public bool TriggerSceneSync { get; }
        /// <summary>
        /// Built with the object and never replaced, since the property has no setter.
        /// </summary>
        public SyncQueuedJob Job { get; } = new SyncQueuedJob();

        public SyncDashboardQueueData(DashboardAPI dashboardAPI, TeamId teamId, ProjectId projectId, SceneId sceneId, bool triggerSceneSync)
        {
            DashboardAPI = dashboardAPI;
            this.teamId = teamId;
            this.projectId = projectId;
            this.sceneId = sceneId;
            TriggerSceneSync = triggerSceneSync;
        }
    }
}
