// Stands in for the device library's Wi-Fi hub devices: a suit or glove hub known only from the
// packets it sends. It is initialized by its first packet, keeps its last sensors and boost-mode
// flag, and cannot update firmware or configure networks (that needs USB).
using System;
using System.Net;
using System.Threading.Tasks;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using EntityTypes.LiveInputFrames;

namespace DeviceLibrary.implementation.wifi
{
    public abstract class WiFiHubDevice : IWiFiDevice
    {
        public event EventHandler onDeviceIDSet;
        public event EventHandler<bool> onDeviceInitialized;
        public event EventHandler onDeviceStatusUpdate;
        public event EventHandler<string> onDeviceRenamed;
        public event EventHandler onEmfResidualStateChanged;

        public string DeviceID { get; }
        public int ProductID { get; }
        public IPAddress IPAddress { get; private set; }
        public SensorWifiData SensorWifiData { get; } = new SensorWifiData();

        public bool IsInitializing => false;
        public bool HasInitialized => true;
        public bool InitializedSuccessfully => true;
        public bool IsInBootloaderMode => false;
        public bool HasError => false;
        public DeviceError ErrorType => DeviceError.NONE;
        public bool SupportsCustomName => false;
        public bool HasBadEmfResidualState => false;

        // A hub that only streams packets does not report its hardware identity.
        public string HubSerialNumber => null;
        public string HubCpuID => null;
        public string HubProductionAssemblyNumber => null;

        protected WiFiHubDevice(string deviceID, int productID, IPEndPoint endPoint)
        {
            DeviceID = deviceID;
            ProductID = productID;
            IPAddress = endPoint?.Address;
        }

        /// <summary>
        /// Takes in a packet this hub sent.
        /// </summary>
        internal virtual void Update(SensorHubFrame frame, IPEndPoint endPoint)
        {
            SensorWifiData.Sensors = frame.sensors;
            if (endPoint != null && !endPoint.Address.Equals(IPAddress))
            {
                IPAddress = endPoint.Address;
                onDeviceStatusUpdate?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool TryGetSensorData(out SensorWifiData sensorData)
        {
            sensorData = SensorWifiData;
            return sensorData.Sensors != null && sensorData.Sensors.Length > 0;
        }

        public bool IsDeviceServiceCompatible() => true;

        public bool HasNewFirmware(string firmwareFolderPath) => false;

        public bool HasNewHubFirmware(string firmwareFolderPath, out FirmwareVersion latestVersion, out FirmwareVersion currentVersion)
        {
            latestVersion = null;
            currentVersion = null;
            return false;
        }

        public bool HasNewSensorFirmware(string firmwareFolderPath, out FirmwareVersion latestVersion, out FirmwareVersion currentVersion)
        {
            latestVersion = null;
            currentVersion = null;
            return false;
        }

        public bool CanUpgradeFirmware(string firmwareFolderPath, out string cannotUpgradeReason)
        {
            cannotUpgradeReason = "Firmware can only be updated over USB";
            return false;
        }

        public DeviceStatus GetStatus(string firmwareFolderPath) => DeviceStatus.CONNECTED;

        public string GetStatusMessage(string firmwareFolderPath) => "Connected via Wi-Fi";

        public string GetLogInfo() => $"{this.GetDeviceDisplayName(true)} at {IPAddress}";

        public Task InitializeDevice()
        {
            onDeviceInitialized?.Invoke(this, true);
            return Task.CompletedTask;
        }

        public Task LoadDeviceName() => Task.CompletedTask;

        public Task RenameDevice(string newName) =>
            throw new NotSupportedException(GetLogInfo() + " does not support custom names");

        public override string ToString() => GetLogInfo();
    }

    public class WiFiSmartsuitProDevice : WiFiHubDevice, ISmartsuitProDevice
    {
        public event EventHandler<bool> onBoostModeChanged;
        public event EventHandler<IntegratedSmartgloveSetArgs> onIntegratedSmartgloveSet;

        public bool IsSmartsuitPro2 { get; private set; }
        public bool IsGloveReadySuit => false;
        public bool SupportsBoostMode => IsSmartsuitPro2;
        public bool IsBoostModeEnabled { get; private set; }
        // Gloves stream from their own hubs here, so none is reached through the suit.
        public IIntegratedSmartgloveDevice ConnectedGloveLeft => null;
        public IIntegratedSmartgloveDevice ConnectedGloveRight => null;

        public WiFiSmartsuitProDevice(SensorHubFrame frame, IPEndPoint endPoint)
            : base(frame.UserProductID, DeviceLibraryHelper.SMARTSUIT_PRO_PRODUCT_ID, endPoint)
        {
            IsSmartsuitPro2 = frame.isSmartsuitPro2;
            IsBoostModeEnabled = frame.isBoostModeEnabled;
        }

        internal override void Update(SensorHubFrame frame, IPEndPoint endPoint)
        {
            IsSmartsuitPro2 = frame.isSmartsuitPro2;
            base.Update(frame, endPoint);
            SetBoostMode(frame.isBoostModeEnabled);
        }

        /// <summary>
        /// The stand-in sends no command to the hub; the flag holds until the hub's packets say
        /// otherwise.
        /// </summary>
        public Task SetBoostModeEnabled(bool enabled)
        {
            if (!SupportsBoostMode) throw new InvalidOperationException(GetLogInfo() + " does not support boost mode");
            SetBoostMode(enabled);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The hub filters its sensors itself; the stand-in has no filter state to reset.
        /// </summary>
        public Task KalmanReset() => Task.CompletedTask;

        private void SetBoostMode(bool enabled)
        {
            if (IsBoostModeEnabled == enabled) return;
            IsBoostModeEnabled = enabled;
            onBoostModeChanged?.Invoke(this, enabled);
        }
    }

    public class WiFiSmartgloveDevice : WiFiHubDevice, ISmartgloveDevice
    {
        public bool IsRight { get; }

        public WiFiSmartgloveDevice(SensorHubFrame frame, IPEndPoint endPoint)
            : base(frame.UserProductID, DeviceLibraryHelper.SMARTGLOVE_PRODUCT_ID, endPoint)
        {
            IsRight = frame.isSmartgloveRight;
        }
    }
}
