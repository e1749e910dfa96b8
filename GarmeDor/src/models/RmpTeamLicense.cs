/*
 * License summary from GetTeamLicense; that query does not select seats_in_subscription, so it
 * receives no value.
 */
using System.Collections.Generic;
using GarmeDor.models.auth;

namespace GarmeDor.models
{
    public class RmpTeamLicense
    {
        public int number_of_active_devices;
        public int number_of_users;
        public int seats_in_subscription;
        public string tier;
        public List<string> invitation_tokens;
    }
}
