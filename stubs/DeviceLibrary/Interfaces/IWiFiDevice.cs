// Stands in for the device library's IWiFiDevice: a hub reached over Wi-Fi, known by its packets.
using System;
using System.Net;
using DeviceLibrary.Models;

namespace DeviceLibrary.Interfaces
{
    public interface IWiFiDevice : IDevice
    {
        event EventHandler onEmfResidualStateChanged;

        IPAddress IPAddress { get; }
        SensorWifiData SensorWifiData { get; }
        bool HasBadEmfResidualState { get; }

        bool IsDeviceServiceCompatible();
    }
}
