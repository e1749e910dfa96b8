/*
 * Typed Data for RevokeDeviceAccess, named after the mutation's root field.
 */
using GarmeDor.models.auth;

namespace GarmeDor.models.responses
{
    public class RevokeDeviceAccessResponse
    {
        public RmpUserDevices RevokeDeviceAccess;
    }
}
