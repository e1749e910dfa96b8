/*
 * Mirrors RmpIncident with scheduling fields added; it is filled by ListMaintenances and
 * OnMaintenanceEvents, and timestamps are strings.
 */
using System.Collections.Generic;

namespace GarmeDor.models
{
    public class RmpMaintenance
    {
        public string operation_status;
        public List<Component> components;
        public string name;
        public string status;
        public string id;
        public string impact;
        public List<string> affected_components;
        public string shortlink;
        public string created_at;
        public string modified_at;
        public string last_update;
        public string scheduled_for;
        public string scheduled_until;
        /// <summary>
        /// Selected by ListMaintenances but not by the OnMaintenanceEvents subscription, so pushed
        /// events carry no value for it.
        /// </summary>
        public int duration;

        public class Component
        {
            public string component_name;
            public string component_status;
            public string component_id;
        }
    }
}
