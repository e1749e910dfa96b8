/*
 * Status incident record implementing IStatusEvent, with integer timestamps and a state and
 * severity that Newtonsoft writes and reads as enum names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GarmeDor.models
{
    public class RmpIncident : IStatusEvent
    {
        public string id { set; get; }
        public string title { set; get; }
        public string message { set; get; }
        public int time_start { set; get; }
        public int time_end { set; get; }
        public int created_at { set; get; }
        public int last_modified { get; set; }

        /// <summary>
        /// Stored under the JSON key "state" as the enum member name rather than its number.
        /// </summary>
        [JsonProperty(PropertyName = "state")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RmpIncidentState State { set; get; }
        
        [JsonProperty(PropertyName = "severity")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RmpIncidentSeverity Severity { set; get; }

        public RmpOperation operation { get; set; }
    }
    

}
