// Stands in for the device library's IUSBDevice: a device reached over USB, which can update
// firmware and configure the hub's Wi-Fi.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DeviceLibrary.Models;

namespace DeviceLibrary.Interfaces
{
    public interface IUSBDevice : IDevice
    {
        bool WifiScanOnInitialize { get; set; }
        bool RequireReboot { get; }
        bool IsPerformingUSBCommand { get; }
        bool CanConfigureNetwork { get; }
        bool SupportsNetworkConfiguration { get; }
        NetworkConfiguration NetworkConfiguration { get; }
        List<WifiScanData> ScannedWifiNetworks { get; }

        Task UpdateHubFirmware(string firmwareFolderPath, CancellationToken token = default);
        Task UpdateSensorFirmware(string firmwareFolderPath, CancellationToken token = default);
        Task ScanForWifiNetworks(CancellationToken token = default);
        Task WriteDeviceNetworkData(NetworkConfiguration configuration, CancellationToken token = default);
        Task SetSensorsToBoot(CancellationToken token = default);
        Task WriteDeviceLog(string logFilePath, CancellationToken token = default);
    }
}
