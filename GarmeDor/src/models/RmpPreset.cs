/*
 * Team preset record whose preset_data is an opaque string, with timestamps read via
 * TimestampConverter and the preset type written as its enum name under "preset_type".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using GarmeDor.models.ValueObjects;
using GarmeDorUtil;

namespace GarmeDor.models
{
    public class RmpPreset
    {
        [JsonProperty(PropertyName = "preset_id")]
        public string preset_id { get; set; }

        [JsonProperty(PropertyName = "team_id")]
        public TeamId team_id { get; set; }

        [JsonProperty(PropertyName = "user_id")]
        public UserId user_id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string name { get; set; }

        [JsonProperty(PropertyName = "preset_data")]
        public string preset_data { get; set; }

        [JsonProperty(PropertyName = "created_by")]
        public UserId created_by { get; set; }

        [JsonConverter(typeof(TimestampConverter))]
        public long created_at { get; set; }

        [JsonConverter(typeof(TimestampConverter))]
        public long last_modified { get; set; }

        /// <summary>
        /// Raw operation string; RmpOperationExt.ToOperation turns it into an RmpOperation.
        /// </summary>
        public string operation { get; set; }

        [JsonProperty(PropertyName = "preset_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RmpPresetType PresetType { get; set; }

        [JsonProperty(PropertyName = "is_deleted")]
        public bool is_deleted { set; get; }

        /// <summary>
        /// Has no JsonIgnore, so Newtonsoft also writes this field; it stays 0 until set locally.
        /// </summary>
        public long localSyncTimestamp{set;get;} = 0;
    }

}
