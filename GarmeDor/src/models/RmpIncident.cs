/*
 * Holds one incident from ListIncidents or OnIncidentEvents. Field names match the GraphQL
 * selection exactly, and timestamps stay strings. The nested Component is a separate type from
 * RmpMaintenance.Component.
 */
using System.Collections.Generic;

namespace GarmeDor.models
{
    public class RmpIncident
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

        public class Component
        {
            public string component_name;
            public string component_status;
            public string component_id;
        }
    }
}
