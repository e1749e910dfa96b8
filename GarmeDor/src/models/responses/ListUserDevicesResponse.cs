/*
 * Typed Data for ListUserDevices: entries with user_id, status and devices.
 */
using System.Collections.Generic;
using GarmeDor.models.auth;

namespace GarmeDor.models.responses
{
    public class ListUserDevicesResponse
    {
        public List<RmpUserDevices> ListUserDevices;
    }
}
