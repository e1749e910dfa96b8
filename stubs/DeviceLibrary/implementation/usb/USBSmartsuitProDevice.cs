// Stands in for the device library's USB suit device: a suit hub the host names as plugged in over
// USB (see USB.USBManager). Nothing reaches hardware: the device keeps what its members are sent and
// answers from that. It reports the suit's sensors, as many as a suit's hub frames carry. A firmware
// update takes the newest "hub_<version>.bin" (hub) or "sensor_<version>.bin" (sensors) file of the
// firmware folder, whose version is then the current one; the Wi-Fi network written is kept, and a
// Wi-Fi scan finds the network written; set to boot, the sensors wait in their boot loader until a
// sensor firmware update; the device log lists the commands the device took.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes.LiveInputFrames;

namespace DeviceLibrary.implementation.usb
{
    public class USBSmartsuitProDevice : ISmartsuitProDevice, IUSBDevice
    {
        public event EventHandler onDeviceIDSet;
        public event EventHandler<bool> onDeviceInitialized;
        public event EventHandler onDeviceStatusUpdate;
        public event EventHandler<string> onDeviceRenamed;
        public event EventHandler<bool> onBoostModeChanged;
        public event EventHandler<IntegratedSmartgloveSetArgs> onIntegratedSmartgloveSet;

        public string DeviceID { get; }
        public int ProductID => DeviceLibraryHelper.SMARTSUIT_PRO_PRODUCT_ID;

        public bool IsInitializing => false;
        public bool HasInitialized { get; private set; }
        public bool InitializedSuccessfully => HasInitialized;
        public bool IsInBootloaderMode => false;
        public bool HasError => false;
        public DeviceError ErrorType => DeviceError.NONE;
        public bool SupportsCustomName => false;

        // The hub's hardware identity is not read here.
        public string HubSerialNumber => null;
        public string HubCpuID => null;
        public string HubProductionAssemblyNumber => null;

        public bool IsSmartsuitPro2 => false;
        public bool IsGloveReadySuit => false;
        public bool SupportsBoostMode => false;
        public bool IsBoostModeEnabled => false;
        public IIntegratedSmartgloveDevice ConnectedGloveLeft => null;
        public IIntegratedSmartgloveDevice ConnectedGloveRight => null;

        public bool WifiScanOnInitialize { get; set; }
        /// <summary>
        /// Sensors set to boot run again only after a restart (or a sensor firmware update).
        /// </summary>
        public bool RequireReboot => SensorsInBootMode;
        public bool IsPerformingUSBCommand { get; private set; }
        public bool CanConfigureNetwork => true;
        public bool SupportsNetworkConfiguration => true;
        /// <summary>
        /// The network last written; null until then.
        /// </summary>
        public NetworkConfiguration NetworkConfiguration { get; private set; }
        public List<WifiScanData> ScannedWifiNetworks { get; } = new List<WifiScanData>();

        /// <summary>
        /// The firmware files last written and their versions; null until then.
        /// </summary>
        public string HubFirmwareFile { get; private set; }
        public FirmwareVersion HubFirmwareVersion { get; private set; }
        public string SensorFirmwareFile { get; private set; }
        public FirmwareVersion SensorFirmwareVersion { get; private set; }
        public bool SensorsInBootMode { get; private set; }
        /// <summary>
        /// The log file last written; null until then.
        /// </summary>
        public string LogFile { get; private set; }

        private readonly List<string> _commands = new List<string>();

        public USBSmartsuitProDevice(string deviceID)
        {
            DeviceID = deviceID;
        }

        /// <summary>
        /// One sensor at each address a suit's hub frames carry; their motion data streams over
        /// Wi-Fi only.
        /// </summary>
        public bool TryGetSensorData(out SensorWifiData sensorData)
        {
            sensorData = new SensorWifiData { Sensors = SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Select(addr => new SensorHubFrameMCU { addr = addr }).ToArray() };
            return true;
        }

        public bool HasNewFirmware(string firmwareFolderPath) =>
            HasNewHubFirmware(firmwareFolderPath, out _, out _) || HasNewSensorFirmware(firmwareFolderPath, out _, out _);

        public bool HasNewHubFirmware(string firmwareFolderPath, out FirmwareVersion latestVersion, out FirmwareVersion currentVersion)
        {
            DeviceLibraryHelper.GetLatestFirmwareFile(firmwareFolderPath, "hub", out latestVersion);
            currentVersion = HubFirmwareVersion;
            return latestVersion != null && latestVersion.CompareTo(currentVersion) > 0;
        }

        public bool HasNewSensorFirmware(string firmwareFolderPath, out FirmwareVersion latestVersion, out FirmwareVersion currentVersion)
        {
            DeviceLibraryHelper.GetLatestFirmwareFile(firmwareFolderPath, "sensor", out latestVersion);
            currentVersion = SensorFirmwareVersion;
            return latestVersion != null && latestVersion.CompareTo(currentVersion) > 0;
        }

        public bool CanUpgradeFirmware(string firmwareFolderPath, out string cannotUpgradeReason)
        {
            cannotUpgradeReason = DeviceLibraryHelper.GetLatestFirmwareFile(firmwareFolderPath, "hub", out _) == null ? "No hub firmware in " + firmwareFolderPath : null;
            return cannotUpgradeReason == null;
        }

        public DeviceStatus GetStatus(string firmwareFolderPath) => HasInitialized ? DeviceStatus.CONNECTED : DeviceStatus.INITIALIZING;

        public string GetStatusMessage(string firmwareFolderPath) =>
            SensorsInBootMode ? "Sensors in boot mode" : "Connected via USB, hub firmware " + (HubFirmwareVersion?.ToString() ?? "unknown");

        public string GetLogInfo() => $"{this.GetDeviceDisplayName(true)} over USB";

        public Task InitializeDevice()
        {
            HasInitialized = true;
            onDeviceInitialized?.Invoke(this, true);
            return Task.CompletedTask;
        }

        public Task LoadDeviceName() => Task.CompletedTask;

        public Task RenameDevice(string newName) =>
            throw new NotSupportedException(GetLogInfo() + " does not support custom names");

        public Task SetBoostModeEnabled(bool enabled) =>
            throw new InvalidOperationException(GetLogInfo() + " does not support boost mode");

        public Task KalmanReset() => Task.CompletedTask;

        public Task UpdateHubFirmware(string firmwareFolderPath, CancellationToken token = default) => Command(token, () =>
        {
            HubFirmwareFile = DeviceLibraryHelper.GetLatestFirmwareFile(firmwareFolderPath, "hub", out var version)
                              ?? throw new FileNotFoundException("No hub firmware in " + firmwareFolderPath);
            HubFirmwareVersion = version;
            return $"Hub firmware {version} written from {HubFirmwareFile}";
        });

        public Task UpdateSensorFirmware(string firmwareFolderPath, CancellationToken token = default) => Command(token, () =>
        {
            SensorFirmwareFile = DeviceLibraryHelper.GetLatestFirmwareFile(firmwareFolderPath, "sensor", out var version)
                                 ?? throw new FileNotFoundException("No sensor firmware in " + firmwareFolderPath);
            SensorFirmwareVersion = version;
            SensorsInBootMode = false;
            return $"Sensor firmware {version} written from {SensorFirmwareFile}";
        });

        public Task ScanForWifiNetworks(CancellationToken token = default) => Command(token, () =>
        {
            ScannedWifiNetworks.Clear();
            if (NetworkConfiguration != null)
                ScannedWifiNetworks.Add(new WifiScanData { SSID = NetworkConfiguration.SSID, RsiBand = NetworkConfiguration.RsiBand, SecurityType = NetworkConfiguration.SecurityType });
            return $"Wi-Fi scan found {ScannedWifiNetworks.Count} network(s)";
        });

        public Task WriteDeviceNetworkData(NetworkConfiguration configuration, CancellationToken token = default) => Command(token, () =>
        {
            NetworkConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            return "Network written: " + configuration;
        });

        public Task SetSensorsToBoot(CancellationToken token = default) => Command(token, () =>
        {
            SensorsInBootMode = true;
            return "Sensors set to boot";
        });

        public Task WriteDeviceLog(string logFilePath, CancellationToken token = default) => Command(token, () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFilePath)));
            lock (_commands) File.WriteAllLines(logFilePath, _commands);
            LogFile = logFilePath;
            return "Log written to " + logFilePath;
        });

        /// <summary>
        /// Runs a command sent to the device and notes it for the device log.
        /// </summary>
        private Task Command(CancellationToken token, Func<string> command)
        {
            token.ThrowIfCancellationRequested();
            IsPerformingUSBCommand = true;
            try
            {
                var done = command();
                lock (_commands) _commands.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {done}");
            }
            finally
            {
                IsPerformingUSBCommand = false;
            }
            onDeviceStatusUpdate?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public override string ToString() => GetLogInfo();
    }
}
