/*
 * Revoke request data: the mutation fills only the two request_owner fields, the subscription
 * fills all six.
 */
namespace GarmeDor.models
{
    public class RmpRevokeDeviceRequest
    {
        public string request_owner_device_name;
        public string request_owner_device_id;
        public string user_id;
        public string team_id;
        public string revoked_device_id;
        public string revoked_user_id;
    }
}
