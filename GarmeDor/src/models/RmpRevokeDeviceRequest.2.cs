/*
 * Request to revoke one device for a user within a team, with its time.
 */
using GarmeDor.models.ValueObjects;
using System;

namespace GarmeDor.models
{
    public class RmpRevokeDeviceRequest
    {
        public UserId user_id { get; set; }
        public TeamId team_id { get; set; }
        public string device_id { get; set; }
        public DateTime time { get; set; }
    }
}
