/*
 * Link from a project and scene to a thumbnail URL; the shown code sets the three values only in
 * the constructor.
 */
using GarmeDor.models.ValueObjects;
using Newtonsoft.Json;

namespace GarmeDor.models
{
    public class RmpProjectSceneThumbnail
    {
        public RmpProjectSceneThumbnail(ProjectId project_id, SceneId scene_id, string thumb_url)
        {
            this.project_id = project_id;
            this.scene_id = scene_id;
            this.thumb_url = thumb_url;
        }
        public ProjectId project_id { get; private set; }
        public SceneId scene_id { get; private set; }
        public string thumb_url { get; private set; }
    }
}
