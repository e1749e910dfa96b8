// Stands in for the device library's DeviceWifiConnectionStatus: the steps of connecting a hub to a
// Wi-Fi network and then to this computer.
namespace DeviceLibrary
{
    public enum DeviceWifiConnectionStatus
    {
        DEVICE_WIFI_NETWORK_SCAN,
        DEVICE_GENERATING_CONNECTION_ATTEMPTS,
        DEVICE_NETWORK_CONNECTING,
        DEVICE_NETWORK_CONNECTED,
        DEVICE_NETWORK_CONNECTION_FAILED,
        DEVICE_COMPUTER_CONNECTING,
        DEVICE_COMPUTER_CONNECTED,
        DEVICE_NETWORK_CONNECTED_TO_COMPUTER_CONNECTION_FAILED,
    }
}
