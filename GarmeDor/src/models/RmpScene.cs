/*
 * Scene model on the generic asset base, identified by scene_id and holding source team, project
 * and scene ids plus its thumbnail time.
 */
using Newtonsoft.Json;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models
{
    public class RmpScene: RmpAssetBase<RmpScene> {
        public SceneId scene_id {get;set;}
        public ProjectId project_id { get; set; }

        public SceneId source_scene_id {get;set;}
        public ProjectId source_project_id {get;set;}
        [JsonProperty("source_team_id")] public TeamId source_team_id { get; set; }

        public long thumbnail_last_modified { set; get; }

        public override string ID { get => scene_id.Value; set => scene_id = SceneId.FromString(value); }

        /// <summary>
        /// Runs inside UpdateFrom after the shared fields, so every scene-specific id and the
        /// thumbnail time follow the incoming scene before onAssetUpdated fires.
        /// </summary>
        protected override void UpdateFromImpl(RmpScene value)
        {
            team_id = value.team_id;
            project_id = value.project_id;
            scene_id = value.scene_id;
            source_team_id = value.source_team_id;
            source_project_id = value.source_project_id;
            source_scene_id = value.source_scene_id;
            thumbnail_last_modified = value.thumbnail_last_modified;
        }
    }
}
