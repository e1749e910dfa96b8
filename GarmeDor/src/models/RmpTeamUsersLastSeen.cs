/*
 * When a user was last seen in a team, with last_seen read through TimestampConverter into a long.
 */
using Newtonsoft.Json;

namespace GarmeDor.models
{
    public class RmpTeamUsersLastSeen
    {
        [JsonProperty("team_id")]
        public ValueObjects.TeamId team_id { get; set;}

        public ValueObjects.UserId user_id { get; set; }

        [JsonConverter(typeof(GarmeDorUtil.TimestampConverter))]
        public long last_seen { get; set; }
    }
}
