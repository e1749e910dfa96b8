/*
 * Typed Data for InvokeDeviceAccess, named after the mutation's root field.
 */
using GarmeDor.models.auth;

namespace GarmeDor.models.responses
{
    public class InvokeDeviceAccessResponse
    {
        public RmpUserDevices InvokeDeviceAccess;
    }
}
