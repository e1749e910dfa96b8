/*
 * Typed Data for RevokeDeviceRequest, named after the mutation's root field.
 */
namespace GarmeDor.models.responses
{
    public class RevokeDeviceRequestResponse
    {
        public RmpRevokeDeviceRequest RevokeDeviceRequest;
    }
}
