/*
 * Serializable list of a user's devices in a team, together with the device limit.
 */
using System;
using System.Collections.Generic;
using GarmeDor.models.ValueObjects;
using Newtonsoft.Json;

namespace GarmeDor.models
{
    [Serializable]
    public class RmpUserDevices
    {
        public UserId user_id {set;get;}
        [JsonProperty("team_id")] public TeamId team_id {set;get;}
        public int device_limit {set;get;}
        public List<RmpDevice> devices {set;get;}
    }
}
