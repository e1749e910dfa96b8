// Stands in for the device library's IDevice: one link (USB or Wi-Fi) to a suit, glove or hub.
using System;
using System.Threading.Tasks;
using DeviceLibrary.Models;
using EntityTypes;

namespace DeviceLibrary.Interfaces
{
    public interface IDevice : IInputDevice
    {
        event EventHandler onDeviceIDSet;
        event EventHandler<bool> onDeviceInitialized;
        event EventHandler onDeviceStatusUpdate;
        event EventHandler<string> onDeviceRenamed;

        bool IsInitializing { get; }
        bool HasInitialized { get; }
        bool InitializedSuccessfully { get; }
        bool IsInBootloaderMode { get; }
        bool HasError { get; }
        DeviceError ErrorType { get; }
        bool SupportsCustomName { get; }

        string HubSerialNumber { get; }
        string HubCpuID { get; }
        string HubProductionAssemblyNumber { get; }

        bool TryGetSensorData(out SensorWifiData sensorData);

        bool HasNewFirmware(string firmwareFolderPath);
        bool HasNewHubFirmware(string firmwareFolderPath, out FirmwareVersion latestVersion, out FirmwareVersion currentVersion);
        bool HasNewSensorFirmware(string firmwareFolderPath, out FirmwareVersion latestVersion, out FirmwareVersion currentVersion);
        bool CanUpgradeFirmware(string firmwareFolderPath, out string cannotUpgradeReason);

        DeviceStatus GetStatus(string firmwareFolderPath);
        string GetStatusMessage(string firmwareFolderPath);
        string GetLogInfo();

        Task InitializeDevice();
        Task LoadDeviceName();
        Task RenameDevice(string newName);
    }
}
