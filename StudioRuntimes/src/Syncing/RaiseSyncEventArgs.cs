using System;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// A request to sync a team, a project, a scene or one scene asset, raised by the APIs when
    /// they change local data.
    /// </summary>
    public class RaiseSyncEventArgs : EventArgs
    {
        public TeamId team_id { get; }
        public ProjectId project_id { get; }
        public SceneId scene_id { get; }
        public AssetId asset_id { get; }
        public bool TriggerSceneSync { get; }

        public RaiseSyncEventArgs(TeamId teamId, ProjectId projectId = null, SceneId sceneId = null, bool triggerSceneSync = false, AssetId assetId = null)
        {
            team_id = teamId;
            project_id = projectId;
            scene_id = sceneId;
            TriggerSceneSync = triggerSceneSync;
            asset_id = assetId;
        }
    }
}
