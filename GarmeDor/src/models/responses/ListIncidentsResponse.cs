/*
 * Typed Data for ListIncidents, named after the query's root field.
 */
using System.Collections.Generic;
using GarmeDor.models;

namespace GarmeDor.models.responses
{
    public class ListIncidentsResponse
    {
        public List<RmpIncident> ListIncidents;
    }
}
