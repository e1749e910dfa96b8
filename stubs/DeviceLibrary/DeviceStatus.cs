// Stands in for the device library's DeviceStatus: where a device stands in connecting.
namespace DeviceLibrary
{
    public enum DeviceStatus
    {
        INVALID,
        INITIALIZING,
        CONNECTING_TO_NETWORK,
        CONNECTED,
        CONNECTION_FAILED,
        DISCONNECTED,
    }
}
