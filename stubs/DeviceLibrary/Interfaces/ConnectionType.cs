// Stands in for the device library's ConnectionType: the link a device is reached through.
using System.ComponentModel;

namespace DeviceLibrary.Interfaces
{
    public enum ConnectionType
    {
        [Description("USB")] USB,
        [Description("Wi-Fi")] WIFI,
    }
}
