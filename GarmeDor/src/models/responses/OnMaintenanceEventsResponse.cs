/*
 * Subscription payload type for OnMaintenanceEvents, unwrapped by RmpPublicApi.
 */
using GarmeDor.models;

namespace GarmeDor.models.responses
{
    public class OnMaintenanceEventsResponse
    {
        public RmpMaintenance OnMaintenanceEvents;
    }
}
