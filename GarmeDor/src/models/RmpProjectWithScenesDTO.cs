/*
 * Server payload for a project with its scenes; RmpProject.FromDTO converts it, keeping the
 * project fields but not Scenes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models
{
    public class RmpProjectWithScenesDTO : RmpObjectBaseDTO
    {
        [JsonProperty("project_id")] public ProjectId ProjectId { get; set; }

        [JsonProperty("thumbnail_last_modified")]
        public long ThumbnailLastModified { get; set; }

        public List<RmpScene> Scenes { get; set; }
    }
}
