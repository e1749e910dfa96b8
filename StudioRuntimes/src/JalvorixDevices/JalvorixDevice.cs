/*
 * Combines a hub's USB link and Wi-Fi link, both reporting the same device ID, into one device
 * object that the rest of the runtime reads from. AddDeviceType and RemoveDeviceType attach and
 * detach each link and subscribe to or unsubscribe from its events. Those events copy the link's
 * state into the properties here and are raised again with this object as sender. The public
 * commands check that the needed link is present and idle, then run through PerformDeviceCommand,
 * which turns failures into InvalidOperationException but lets cancellation and timeout through
 * unchanged. Firmware updates and Wi-Fi setup go over USB only, and a later Wi-Fi connection is
 * detected by checking whether a Wi-Fi link has been attached.
 */
using DeviceLibrary;
using DeviceLibrary.Exceptions;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using Entities.Connection;
using Entities.Extensions;
using Entities.Persistence.Notifications;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Serilog;
using StudioRuntimes.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace StudioRuntimes.JalvorixDevices
{
    internal partial class JalvorixDevice : IJalvorixDevice
    {
        /// <summary>
        /// Milliseconds to wait after writing network settings before checking whether a Wi-Fi link
        /// has been attached; both ConnectToWifiNetwork and AutoWifiConnect wait this long.
        /// </summary>
        public const int WAIT_FOR_WIFI_CONNECTION_DELAY = 3000;

        /// <summary>
        /// Raised after UpdateDeviceValues copies a link's state, after a link is removed and after
        /// boost mode changes, so listeners can refresh from the properties.
        /// </summary>
        public event EventHandler onDeviceUpdated;
        public event EventHandler<ConnectionType> onDeviceIDSet;
        public event EventHandler<ConnectionType> onDeviceInitialized;
        public event EventHandler<ConnectionType> onDeviceTypeAdded;
        public event EventHandler<ConnectionType> onDeviceTypeRemoved;
        public event EventHandler<FirmwareUpdateEventArgs> onFirmwareUpdate;
        public event EventHandler onEmfResidualStateChanged;

        /// <summary>
        /// Kept in a list and searched by InputDevice in TryGetChildInputDevice; this class never
        /// adds to it itself.
        /// </summary>
        public List<IJalvorixDevice> ChildDevices { get; } = new List<IJalvorixDevice>();


        #region Properties

        /// <summary>
        /// Each link slot holds at most one instance and is null when that connection is absent;
        /// the Has/Is connection properties below only test these slots for null.
        /// </summary>
        public IUSBDevice USBDevice { get; private set; }
        public IWiFiDevice WiFiDevice { get; private set; }
        public IJalvorixDevice ParentDevice { get; set; }

        public InputDevices InputDevice { get; private set; }
        public InputDevices InputDeviceGeneric { get; private set; }
        public InputDeviceTypes InputDeviceType { get; private set; }

        /// <summary>
        /// Status, error and display values come from whichever link last raised an event, so with
        /// both links present they reflect the most recent one.
        /// </summary>
        public DeviceStatus Status { get; private set; }
        public DeviceError ErrorType { get; private set; }

        public FirmwareVersion CurrentHubVersion { get; private set; }
        public FirmwareVersion LatestHubVersion { get; private set; }
        public FirmwareVersion CurrentSensorVersion { get; private set; }
        public FirmwareVersion LatestSensorVersion { get; private set; }

        public string DeviceID { get; private set; }
        public string DeviceName { get; private set; }
        public string DisplayName { get; private set; }
        public string DisplayNameWithID { get; private set; }
        public string DeviceTypeName { get; private set; }
        public string LogInfo { get; private set; }
        public string HubSerialNumber { get; private set; }
        public string HubCpuID { get; private set; }
        public string HubProductionAssemblyNumber { get; private set; }
        public string StatusMessage { get; private set; }

        public string CannotUpgradeFirmwareReason { get; private set; }

        public int ProductID { get; private set; }

        public bool HasAnyConnection => USBDevice is not null || WiFiDevice is not null;
        public bool IsUSBConnected => USBDevice is not null;
        public bool IsWiFiConnected => WiFiDevice is not null;
        public bool HasSensors { get; private set; }

        public bool HasWifiSensorData
        {
            // The compatibility flag is set only from an initialized Wi-Fi link and is cleared
            // when that link is removed, so while it is true WiFiDevice is non-null; a null sensor
            // collection gives null > 0, which is false.
            get => _deviceServiceCompatible && WiFiDevice.SensorWifiData.Sensors?.Count() > 0;
        }

        public bool IsInitializing { get; private set; }
        /// <summary>
        /// Both conditions matter: _initialized stays true once a link has initialized, and
        /// IsInitializing is true again while a link reinitializes, for example after a firmware
        /// update.
        /// </summary>
        public bool HasInitialized { get => !IsInitializing && _initialized; }
        public bool InitializedSuccessfully { get => HasInitialized && _initializedSuccessfully; }
        public bool RequiresReboot => USBDevice?.RequireReboot ?? false;
        public bool IsPerformingUSBCommand => USBDevice?.IsPerformingUSBCommand ?? false;

        public bool IsInBootloaderMode { get; private set; }
        public bool HasError { get; private set; }
        public bool HasNewFirmware { get; private set; }
        public bool HasNewHubFirmware { get; private set; }
        public bool HasNewSensorFirmware { get; private set; }
        public bool CanUpgradeFirmware { get; private set; }
        public bool SupportsCustomName { get; private set; }
        public bool SupportsBoostMode => WiFiDevice is ISmartsuitProDevice sw && sw.SupportsBoostMode;

        public bool IsBoostModeEnabled => WiFiDevice is ISmartsuitProDevice sw && sw.IsBoostModeEnabled;

        public bool HasBadEmfResidualState => WiFiDevice?.HasBadEmfResidualState ?? false;

        public bool CanConfigureNetwork => USBDevice?.CanConfigureNetwork ?? false;

        public bool SupportsNetworkConfiguration => USBDevice?.SupportsNetworkConfiguration ?? false;

        /// <summary>
        /// Without a USB link a new empty configuration is returned on each read, so callers never
        /// get null, but changes to that object are not kept.
        /// </summary>
        public DeviceLibrary.Models.NetworkConfiguration NetworkConfiguration => USBDevice?.NetworkConfiguration ?? new DeviceLibrary.Models.NetworkConfiguration();

        /// <summary>
        /// Also returns a new empty list when USB is absent, which makes the count check in
        /// AutoWifiConnect start a scan.
        /// </summary>
        public List<WifiScanData> ScannedWifiNetworks => USBDevice?.ScannedWifiNetworks ?? new List<WifiScanData>();

        #endregion


        /// <summary>
        /// Passed to every firmware query and status call, so firmware availability is always
        /// judged against this folder's contents.
        /// </summary>
        protected readonly string FirmwareFolderPath;
        protected readonly string LogFilePath;
        protected readonly ILogger Logger;

        private bool _initialized;
        private bool _initializedSuccessfully;
        /// <summary>
        /// Read only through HasWifiSensorData and reset in RemoveDeviceType when the Wi-Fi link
        /// goes away.
        /// </summary>
        private bool _deviceServiceCompatible;

        internal JalvorixDevice(ILogger logger, IDevice device, string firmwareFolderPath, string logFilePath)
        {
            Logger = logger.ForContext<JalvorixDevice>();
            FirmwareFolderPath = firmwareFolderPath;
            LogFilePath = logFilePath;

            // ProductID is taken from the first link only and is not updated when a second link is
            // added.
            ProductID = device.ProductID;

            // Sets type and name values before AddDeviceType so that the log line and events
            // raised there can already use a display name; SetInitializedDeviceValues sets them
            // again once the link has initialized.
            SetDeviceTypes(device);

            AddDeviceType(device);
        }

        /// <summary>
        /// Detaches both links, which unsubscribes from their events and raises onDeviceTypeRemoved
        /// for each one that is present.
        /// </summary>
        public virtual void Dispose()
        {
            if (USBDevice is not null) RemoveDeviceType(USBDevice);
            if (WiFiDevice is not null) RemoveDeviceType(WiFiDevice);
        }

        private void Device_onDeviceIDSet(object sender, EventArgs e)
        {
            // The sender is the link whose ID was reported, so both the ID and the connection type
            // passed on come from that link.
            var device = sender as IDevice;
            Logger.Information("Device ID set for {ConnectionType} device: {Device}", JalvorixDeviceHelper.GetConnectionType(device).GetDescription(), this);

            DeviceID = device.DeviceID;
            onDeviceIDSet?.Invoke(this, JalvorixDeviceHelper.GetConnectionType(device));

            UpdateDeviceValues(device);
        }

        /// <summary>
        /// The bool argument is not used; success is read again from the link through
        /// SetInitializedDeviceValues.
        /// </summary>
        private void Device_onDeviceInitialized(object sender, bool initializedSuccessfully)
        {
            var device = sender as IDevice;
            SetInitializedDeviceValues(device);

            onDeviceInitialized?.Invoke(this, JalvorixDeviceHelper.GetConnectionType(device));

            UpdateDeviceValues(device);
        }

        private void Device_onDeviceStatusUpdate(object sender, EventArgs e) => UpdateDeviceValues(sender as IDevice);

        /// <summary>
        /// async void because it is an event handler; the catch keeps a failed reload from
        /// escaping, since nothing awaits this method.
        /// </summary>
        private async void Device_onDeviceRenamed(object sender, string newName)
        {
            var device = sender as IDevice;

            try
            {
                // After one link renames the hub, the other link reloads the name so both report
                // the same one; for example, a USB rename causes a Wi-Fi reload only when Wi-Fi is
                // connected.
                if (JalvorixDeviceHelper.GetConnectionType(device) == ConnectionType.USB && IsWiFiConnected)
                    await WiFiDevice.LoadDeviceName();
                else if (JalvorixDeviceHelper.GetConnectionType(device) == ConnectionType.WIFI && IsUSBConnected)
                    await USBDevice.LoadDeviceName();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to reload device name after rename for {Device}", this);
            }
            finally
            {
                // Runs even if the reload failed, so the display names still pick up the new name
                // from the link that renamed.
                UpdateDeviceValues(device);
            }
        }

        private void SspDevice_onBoostModeChanged(object sender, bool boostModeEnabled)
        {
            NotificationSystem.Log("Boost Mode " + (boostModeEnabled ? "enabled" : "disabled") + " for " + DisplayNameWithID, Entities.Persistence.Notifications.NotificationType.Info);
            onDeviceUpdated?.Invoke(this, EventArgs.Empty);
        }

        private void WiFiDevice_onEmfResidualStateChanged(object sender, EventArgs e)
        {
            // Raised on this device first, then on a parent JalvorixDevice if there is one, so
            // that listeners on either object see the change.
            RaiseOnEmfResidualStateChanged();

            // Pass message up to JalvorixMocap, or to the parent dongle.
            if (ParentDevice is JalvorixDevice rdevice)
                rdevice.RaiseOnEmfResidualStateChanged();
        }

        #region Publics

        public IDevice GetDeviceType(ConnectionType type)
        {
            // Only USB and WIFI map to a slot; any other value throws, and a mapped slot may still
            // return null.
            return type switch
            {
                ConnectionType.USB => USBDevice,
                ConnectionType.WIFI => WiFiDevice,
                _ => throw new NotImplementedException(type.ToString()),
            };
        }

        /// <summary>
        /// Matches by Equals against either slot; a null argument is false, not an error.
        /// </summary>
        public bool HasDevice(IDevice device) => device is not null && (device.Equals(WiFiDevice) || device.Equals(USBDevice));

        /// <summary>
        /// Adds a DeviceType to this device.
        /// </summary>
        /// <exception cref="InvalidCastException"></exception>
        internal void AddDeviceType(IJalvorixDevice device, ConnectionType connectionType) => AddDeviceType(device.GetDeviceType(connectionType));
        /// <summary>
        /// Attaches a link, subscribes to its events, copies its values and raises
        /// onDeviceTypeAdded then onDeviceUpdated through UpdateDeviceValues.
        /// </summary>
        internal void AddDeviceType(IDevice device)
        {
            // The ID check is skipped while DeviceID is still null, as in the constructor, so the
            // first link always attaches; after that, a link with a different ID is rejected.
            if (DeviceID is not null && DeviceID != device.DeviceID)
                throw new System.InvalidOperationException("Device ID mismatch. Expected " + DeviceID + ", new device has " + device.DeviceID + ".");

            switch (device)
            {
                case IUSBDevice usb:
                    // Adding the same instance again returns before subscribing, so handlers are
                    // never attached twice.
                    if (usb.Equals(USBDevice)) return;
                    USBDevice = usb;
                    USBDevice.WifiScanOnInitialize = !IsWiFiConnected; // Only scan for Wi-Fi networks if there is not another wifi connection. Scanning puts strain on the hub.
                    break;

                case IWiFiDevice wifi:
                    if (wifi.Equals(WiFiDevice)) return;
                    WiFiDevice = wifi;
                    break;

                // Any IDevice that is neither a USB nor a Wi-Fi link is rejected here, before any
                // event is subscribed.
                default:
                    throw new InvalidCastException(string.Format("Device type {0} not supported", device.GetType()));
            }

            device.onDeviceIDSet += Device_onDeviceIDSet;
            // If the device has already initialized, its initialized event has already fired and
            // did not reach this handler, so its values are read now as well. The handler is still
            // subscribed so later reinitializations are seen.
            device.onDeviceInitialized += Device_onDeviceInitialized;
            if (device.HasInitialized)
            {
                SetInitializedDeviceValues(device);
            }

            // Status, rename, boost-mode and EMF subscriptions are mirrored one for one in
            // RemoveDeviceType, so the two methods must change together.
            device.onDeviceStatusUpdate += Device_onDeviceStatusUpdate;
            device.onDeviceRenamed += Device_onDeviceRenamed;

            if (device is ISmartsuitProDevice sspDevice)
            {
                sspDevice.onBoostModeChanged += SspDevice_onBoostModeChanged;
            }

            if (device is IWiFiDevice wifiDevice)
            {
                wifiDevice.onEmfResidualStateChanged += WiFiDevice_onEmfResidualStateChanged;
            }

            Logger.Information("Added {ConnectionType} device: {Device}", JalvorixDeviceHelper.GetConnectionType(device).GetDescription(), this);
            onDeviceTypeAdded?.Invoke(this, JalvorixDeviceHelper.GetConnectionType(device));

            // Runs last so the display values and onDeviceUpdated reflect the link that was just
            // attached.
            UpdateDeviceValues(device);
        }

        /// <summary>
        /// Detaches a link and unsubscribes every handler AddDeviceType attached, then raises
        /// onDeviceTypeRemoved and onDeviceUpdated.
        /// </summary>
        internal void RemoveDeviceType(IDevice device)
        {
            // IDs are compared as strings, so a link whose ID differs from this device's ID,
            // including one that is null while this one is set, throws before any slot changes.
            if (DeviceID != device.DeviceID) throw new ArgumentException("Device ID mismatch; expected " + DeviceID + ", was " + device.DeviceID + ". " + LogInfo + ". " + device.GetLogInfo());

            if (device.Equals(USBDevice))
            {
                USBDevice = null;
            }
            else if (device.Equals(WiFiDevice))
            {
                WiFiDevice = null;
                // Clearing the compatibility flag here keeps HasWifiSensorData from reading
                // WiFiDevice after it has become null.
                _deviceServiceCompatible = false;
            }
            else
                throw new InvalidCastException(string.Format("Device type {0} not added to {1}", device.GetLogInfo(), this));

            device.onDeviceStatusUpdate -= Device_onDeviceStatusUpdate;
            device.onDeviceRenamed -= Device_onDeviceRenamed;
            device.onDeviceInitialized -= Device_onDeviceInitialized;
            device.onDeviceIDSet -= Device_onDeviceIDSet;

            if (device is ISmartsuitProDevice sspDevice)
            {
                sspDevice.onBoostModeChanged -= SspDevice_onBoostModeChanged;
            }

            if (device is IWiFiDevice wifiDevice)
            {
                wifiDevice.onEmfResidualStateChanged -= WiFiDevice_onEmfResidualStateChanged;
            }

            Logger.Information("Removed {ConnectionType} device: {Device}", JalvorixDeviceHelper.GetConnectionType(device).GetDescription(), this);
            onDeviceTypeRemoved?.Invoke(this, JalvorixDeviceHelper.GetConnectionType(device));
            // onDeviceUpdated is raised directly because there is no link left to pass to
            // UpdateDeviceValues; status values keep whatever they were last set to.
            onDeviceUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Derives both the specific and the generic input device from the link, along with the
        /// device name, type and type name, using the helper's rules; no connection state is
        /// involved.
        /// </summary>
        private void SetDeviceTypes(IDevice device)
        {
            InputDevice = DeviceLibraryHelper.GetInputDevice(device, true);
            InputDeviceGeneric = DeviceLibraryHelper.GetInputDevice(device, false);
            DeviceName = DeviceLibraryHelper.GetInputDeviceDisplayName(device, false);
            InputDeviceType = DeviceLibraryHelper.GetInputDeviceType(device);
            DeviceTypeName = DeviceLibraryHelper.GetInputDeviceTypeDisplayName(device);
        }

        /// <summary>
        /// Copies the values a link only knows after initialization: ID, flags, hardware
        /// identifiers and firmware versions.
        /// </summary>
        private void SetInitializedDeviceValues(IDevice device)
        {
            // Throws when the link has not initialized, so callers check HasInitialized first, as
            // AddDeviceType does.
            if (!device.HasInitialized) throw new InvalidOperationException("Device has not yet initialized | " + device.GetLogInfo());

            // A link that finished initializing without an ID is treated as an error instead of
            // clearing DeviceID.
            DeviceID = device.DeviceID ?? throw new NullReferenceException(nameof(DeviceID));
            SetDeviceTypes(device);

            _initialized = device.HasInitialized;
            _initializedSuccessfully = device.InitializedSuccessfully;

            IsInBootloaderMode = device.IsInBootloaderMode;

            // Only whether sensor data can be read is kept; the data itself is discarded.
            HasSensors = device.TryGetSensorData(out var _);

            if (device is IWiFiDevice wd)
            {
                _deviceServiceCompatible = wd.IsDeviceServiceCompatible();
            }

            HubSerialNumber = device.HubSerialNumber;
            HubCpuID = device.HubCpuID;
            HubProductionAssemblyNumber = device.HubProductionAssemblyNumber;

            // All firmware values are worked out once, here, against FirmwareFolderPath, so files
            // added to that folder later are not noticed until the next initialization.
            HasNewFirmware = device.HasNewFirmware(FirmwareFolderPath);
            HasNewHubFirmware = device.HasNewHubFirmware(FirmwareFolderPath, out var latestHub, out var currentHub);
            HasNewSensorFirmware = device.HasNewSensorFirmware(FirmwareFolderPath, out var latestSensor, out var currentSensor);
            // When CanUpgradeFirmware is false, the reason string from the same call explains why;
            // it is stored alongside the flag.
            CanUpgradeFirmware = device.CanUpgradeFirmware(FirmwareFolderPath, out var cannotUpgradeReason);
            LatestHubVersion = latestHub;
            CurrentHubVersion = currentHub;
            LatestSensorVersion = latestSensor;
            CurrentSensorVersion = currentSensor;
            CannotUpgradeFirmwareReason = cannotUpgradeReason;
            
            SupportsCustomName = device.SupportsCustomName;
        }

        /// <summary>
        /// Refreshes the values that change during normal operation and raises onDeviceUpdated;
        /// called after every link event, so it must stay cheap.
        /// </summary>
        private void UpdateDeviceValues(IDevice device)
        {
            LogInfo = device.GetLogInfo();
            // Status and its message also take the firmware folder, so an available update can
            // affect the reported status.
            Status = device.GetStatus(FirmwareFolderPath);
            StatusMessage = device.GetStatusMessage(FirmwareFolderPath);
            HasError = device.HasError;
            ErrorType = device.ErrorType;
            IsInitializing = device.IsInitializing;
            DisplayName = DeviceLibraryHelper.GetDeviceDisplayName(device, false);
            DisplayNameWithID = DeviceLibraryHelper.GetDeviceDisplayName(device, true);

            onDeviceUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// DO NOT REMOVE ASYNC: Required on .net framework compatible projects like this one
        /// </summary>
        public async Task RenameDevice(string newName) => await PerformDeviceCommand(GetAnyDevice(), async device => await device.RenameDevice(newName));

        /// <summary>
        /// DO NOT REMOVE ASYNC: Required on .net framework compatible projects like this one
        /// </summary>
        public async Task SetBoostModeEnabled(bool enabled)
        {
            // The type pattern also fails when WiFiDevice is null, so a missing Wi-Fi link is
            // reported by this same exception.
            if (WiFiDevice is not ISmartsuitProDevice device) throw new InvalidOperationException(string.Format("{0} is not of type {1}", WiFiDevice, nameof(ISmartsuitProDevice)));
            if (!SupportsBoostMode) throw new InvalidOperationException("Cannot set boost mode for " + LogInfo);

            await PerformDeviceCommand(device, async device => await ((ISmartsuitProDevice)device).SetBoostModeEnabled(enabled));
        }

        /// <summary>
        /// Callers check HasWifiSensorData first, or handle the exception thrown when it is false.
        /// </summary>
        public IMCUSensorData[] GetIMUSensorData()
        {
            if (!HasWifiSensorData) throw new InvalidOperationException("No wifi sensor data available for " + LogInfo);

            return DeviceLibraryHelper.ToIMCUSensorData(WiFiDevice.SensorWifiData.Sensors);
        }

        public bool TryGetChildInputDevice(InputDevices inputDevice, out IJalvorixDevice childDevice)
        {
            // SingleOrDefault gives null when no child matches and throws when two children share
            // the same input device.
            childDevice = ChildDevices.SingleOrDefault(d => d.InputDevice == inputDevice);

            return childDevice != null;
        }

        /// <summary>
        /// DO NOT REMOVE ASYNC: Required on .net framework compatible projects like this one
        /// </summary>
        public async Task<UpdateFirmwareResult> UpdateFirmware(bool forceReinstall = false, Action onRequestHubUpdate = null, Action onRequestSensorUpdate = null, CancellationToken token = default)
        {
            // Firmware can only be written over USB, and a second USB command must not start while
            // one is still running.
            if (!IsUSBConnected) throw new InvalidOperationException(string.Format("{0} is not connected via USB", this));
            if (USBDevice.IsPerformingUSBCommand) throw new InvalidOperationException(string.Format("{0} is currently performing a USB command", this));

            UpdateFirmwareResult result = new UpdateFirmwareResult();

            // The Wi-Fi address is read before the update and used for both the start and end
            // events, so listeners get it even if the Wi-Fi link drops during flashing.
            var wifiDeviceIp = WiFiDevice?.IPAddress;
            onFirmwareUpdate?.Invoke(this, new FirmwareUpdateEventArgs(true, wifiDeviceIp));

            // The onFinally callback raises the end event whether the update succeeds, fails or is
            // cancelled, so a listener that saw the start event always sees the end.
            await PerformDeviceCommand(USBDevice, async device =>
            {
                var usbDevice = (IUSBDevice)device;

                // Decided by the flags cached at the last initialization; forceReinstall writes
                // the hub even when the versions match.
                if (HasNewHubFirmware || forceReinstall)
                {
                    onRequestHubUpdate?.Invoke();
                    await usbDevice.UpdateHubFirmware(FirmwareFolderPath, token);
                    result.HubFirmwareUpdated = true;
                }

                // Sensor firmware is written only when sensors were found; for example, with
                // forceReinstall true and HasSensors false, only the hub is flashed and
                // SensorFirmwareUpdated stays false.
                if (HasSensors && (HasNewSensorFirmware || forceReinstall))
                {
                    onRequestSensorUpdate?.Invoke(); //show the warning from the UI
                    await usbDevice.UpdateSensorFirmware(FirmwareFolderPath, token);
                    result.SensorFirmwareUpdated = true;
                }

                // Reinitializing triggers Device_onDeviceInitialized, which reads the firmware
                // versions and flags again, so HasNewFirmware reflects the new state.
                await device.InitializeDevice(); //Reinitialize to refresh the firmware values.
            },
            () => onFirmwareUpdate?.Invoke(this, new FirmwareUpdateEventArgs(false, wifiDeviceIp)));

            // The Wi-Fi link is reinitialized separately after the USB command has finished, so
            // its values are refreshed too.
            if (IsWiFiConnected) await WiFiDevice.InitializeDevice();

            return result;
        }

        /// <summary>
        /// DO NOT REMOVE ASYNC: Required on .net framework compatible projects like this one
        /// </summary>
        public async Task ScanForWifiNetworks(CancellationToken token = default)
        {
            // Checks the ability first, so a hub without network configuration fails before the
            // connection is checked.
            if (!CanConfigureNetwork) throw new InvalidOperationException(string.Format("{0} cannot scan for WiFi networks", this));
            if (!IsUSBConnected) throw new InvalidOperationException(string.Format("{0} is not connected via USB", this));
            if (USBDevice.IsPerformingUSBCommand) throw new InvalidOperationException(string.Format("{0} is currently performing a USB command", this));

            // The results are not returned; they are read later through ScannedWifiNetworks.
            await PerformDeviceCommand(USBDevice, async device => await ((IUSBDevice)device).ScanForWifiNetworks(token));
        }

        /// <summary>
        /// DO NOT REMOVE ASYNC: Required on .net framework compatible projects like this one
        /// </summary>
        public async Task<WifiConnectResult> ConnectToWifiNetwork(DeviceLibrary.Models.NetworkConfiguration config, Action onConnectedToNetwork = null, CancellationToken token = default)
        {
            if (!CanConfigureNetwork) throw new InvalidOperationException(string.Format("{0} cannot scan for WiFi networks", this));
            if (!IsUSBConnected) throw new InvalidOperationException(string.Format("{0} is not connected via USB", this));
            if (USBDevice.IsPerformingUSBCommand) throw new InvalidOperationException(string.Format("{0} is currently performing a USB command", this));

            // Both flags start false and stay false if the write throws, but in that case
            // PerformDeviceCommand throws and this result is never returned.
            WifiConnectResult result = new WifiConnectResult();

            await PerformDeviceCommand(USBDevice, async device =>
            {
                await ((IUSBDevice)device).WriteDeviceNetworkData(config, token);
                // ConnectedToNetwork only means the settings were written without error; it does
                // not mean the hub reached the network.
                result.ConnectedToNetwork = true;
                onConnectedToNetwork?.Invoke();

                // This wait takes no cancellation token, so it always lasts the full delay.
                await Task.Delay(WAIT_FOR_WIFI_CONNECTION_DELAY);

                // Connection to the computer is judged only by whether a Wi-Fi link was attached
                // during the wait.
                result.ConnectedToComputer = IsWiFiConnected;
            });

            return result;
        }

        public async Task<WifiConnectResult> AutoConnectToWifiNetwork(AutoWifiConnectInput input, Action<AutoWifiConnectStatus> report, CancellationToken cancellationToken = default)
        {
            if (!CanConfigureNetwork) throw new InvalidOperationException(string.Format("{0} cannot scan for WiFi networks", this));
            if (!IsUSBConnected) throw new InvalidOperationException(string.Format("{0} is not connected via USB", this));
            if (USBDevice.IsPerformingUSBCommand) throw new InvalidOperationException(string.Format("{0} is currently performing a USB command", this));

            WifiConnectResult result = new WifiConnectResult();

            // The lambda replaces the result with the one from AutoWifiConnect; IsWiFiConnected is
            // passed as a delegate so it is read again on each check.
            await PerformDeviceCommand(USBDevice, async device => result = await AutoWifiConnect((IUSBDevice)device, input, report, () => IsWiFiConnected, Logger, cancellationToken));
            return result;
        }

        /// <summary>
        /// Finds valid network IPs for this device based on the wifi connection and auto-applies them over wi-fi.
        /// </summary>
        private async Task<WifiConnectResult> AutoWifiConnect(IUSBDevice device, AutoWifiConnectInput input, Action<AutoWifiConnectStatus> report, Func<bool> isConnected, ILogger logger, CancellationToken cancellationToken = default)
        {
            logger.Information("[AutoConnect] Starting process");

            if (!CanConfigureNetwork) throw new InvalidOperationException("Device cannot configure network data.");

            // A scan runs only when no networks are cached; otherwise the earlier results are used
            // as they are.
            if (ScannedWifiNetworks.Count() == 0)
            {
                report(new AutoWifiConnectStatus(DeviceWifiConnectionStatus.DEVICE_WIFI_NETWORK_SCAN));
                await device.ScanForWifiNetworks(cancellationToken);

                // Being connected already after the scan is handled like cancellation, ending the
                // process without writing any configuration.
                if (cancellationToken.IsCancellationRequested || isConnected()) throw new TaskCanceledException();
            }

            report(new AutoWifiConnectStatus(DeviceWifiConnectionStatus.DEVICE_GENERATING_CONNECTION_ATTEMPTS));
            var networkConfigs = this.GetNetworkConfigsToTry(input);

            // An empty list throws instead of reporting a failure status, so callers must handle
            // this exception separately.
            if (networkConfigs.Count == 0) throw new InvalidOperationException("No valid network configurations could be generated.");

            WifiConnectResult result = new WifiConnectResult();

            // The index counts from 1 so the progress text reads, for example, "Connection attempt
            // 1 of 3"; the list is read at index minus one.
            for (int configIndex = 1; configIndex <= networkConfigs.Count; configIndex++)
            {
                if (cancellationToken.IsCancellationRequested) throw new TaskCanceledException();

                var config = networkConfigs[configIndex - 1];

                report(new AutoWifiConnectStatus(DeviceWifiConnectionStatus.DEVICE_NETWORK_CONNECTING, $"Connection attempt {configIndex} of {networkConfigs.Count}"));
                logger.Information("[AutoConnect] Connection attempt {CurrentAttempt}/{TotalAttempts} with config {NetworkSettings}", configIndex, networkConfigs.Count, config);

                try
                {
                    // For automatic mode the device address and gateway are filled in here, on the
                    // receiver's subnet, which changes the configuration object in the list.
                    if (config.DhcpMode == DhcpMode.Automatic)
                    {
                        var deviceIp = await NetworkHelper.GetRandomAvailableIPAddressOnSubnet(config.ReceiverIp);

                        config.DeviceIp = deviceIp;
                        config.GatewayIp = NetworkHelper.GetDefaultGatewayIPAddress(config.ReceiverIp);
                    }

                    await device.WriteDeviceNetworkData(config, cancellationToken);
                    result.ConnectedToNetwork = true;
                    logger.Information("[AutoConnect] Network configuration written successfully");
                    report(new AutoWifiConnectStatus(DeviceWifiConnectionStatus.DEVICE_NETWORK_CONNECTED));
                }
                catch (Exception ex)
                {
                    // The base exception is checked so that a cancellation wrapped in other
                    // exceptions still ends the whole process.
                    var baseEx = ex.GetBaseException();

                    if (baseEx is TaskCanceledException cancelledEx) throw cancelledEx; // Cancelled by user

                    // Try next one
                    if (ex is USBCommandException usbEx && usbEx.errorCodeType == ErrorCodeTypes.DEVICE)
                    {
                        // Error setting values via USB
                        continue;
                    }
                }

                logger.Information("[AutoConnect] Attempt {CurrentAttempt}/{TotalAttempts} completed.", configIndex, networkConfigs.Count);

                report(new AutoWifiConnectStatus(DeviceWifiConnectionStatus.DEVICE_COMPUTER_CONNECTING));
                // Unlike ConnectToWifiNetwork, this wait takes the token, so cancelling during it
                // throws TaskCanceledException.
                await Task.Delay(WAIT_FOR_WIFI_CONNECTION_DELAY, cancellationToken);

                // On success the configuration that worked is returned; ConnectedToNetwork stays
                // true if any earlier write succeeded, even if this one was not the first.
                if (isConnected())
                {
                    logger.Information("[AutoConnect] Connection to computer established! Exiting process");
                    report(new AutoWifiConnectStatus(DeviceWifiConnectionStatus.DEVICE_COMPUTER_CONNECTED));
                    result.ConnectedToComputer = true;
                    result.AppliedConfig = config;
                    return result;
                }
                else
                {
                    logger.Information("[AutoConnect] Connection to computer was not established. Continuing with next attempt, if any");
                }
            }

            logger.Information("[AutoConnect] Process finished without success");
            // The final status separates "settings were written but no computer connection
            // followed" from "no write succeeded"; for example, three device-side USB errors give
            // the network-failed status.
            report(new AutoWifiConnectStatus(result.ConnectedToNetwork ? DeviceWifiConnectionStatus.DEVICE_NETWORK_CONNECTED_TO_COMPUTER_CONNECTION_FAILED : DeviceWifiConnectionStatus.DEVICE_NETWORK_CONNECTION_FAILED));
            return result;
        }

        /// <summary>
        /// DO NOT REMOVE ASYNC: Required on .net framework compatible projects like this one
        /// </summary>
        public async Task SetSensorsToBoot(CancellationToken token = default)
        {
            if (!IsUSBConnected) throw new InvalidOperationException(string.Format("{0} is not connected via USB", this));
            if (USBDevice.IsPerformingUSBCommand) throw new InvalidOperationException(string.Format("{0} is currently performing a USB command", this));

            // Runs as a USB command so failures are wrapped like any other; the link's state
            // changes are reported later through its events.
            await PerformDeviceCommand(USBDevice, async device => await ((IUSBDevice)device).SetSensorsToBoot(token));
        }

        /// <summary>
        /// DO NOT REMOVE ASYNC: Required on .net framework compatible projects like this one
        /// </summary>
        public async Task<string> GenerateLogFile(CancellationToken token = default)
        {
            if (!IsUSBConnected) throw new InvalidOperationException(string.Format("{0} is not connected via USB", this));
            if (USBDevice.IsPerformingUSBCommand) throw new InvalidOperationException(string.Format("{0} is currently performing a USB command", this));

            // The file name is built from the local time when the call starts, formatted down to
            // seconds, inside LogFilePath.
            string logFilePath = Path.Combine(LogFilePath, string.Format("usb_hub_{0:yyyy_MM_dd-HH_mm_ss}.log", DateTime.Now));
            if (string.IsNullOrWhiteSpace(logFilePath)) throw new InvalidOperationException(logFilePath + " is a valid file path");

            await PerformDeviceCommand(USBDevice, async device => await ((IUSBDevice)device).WriteDeviceLog(logFilePath, token));

            // The path is returned only after the hub has written the log, so callers can open it
            // straight away.
            return logFilePath;
        }

        #endregion

        /// <summary>
        /// Grabs first available IDevice.
        /// </summary>
        private IDevice GetAnyDevice()
        {
            // USB is preferred when both links exist; the cast makes the null-coalescing work
            // across the two interface types.
            var anyDevice = USBDevice as IDevice ?? WiFiDevice;

            if (anyDevice is null)
                throw new NullReferenceException(string.Format("No device set for {0}", this));

            return anyDevice;
        }

        /// <summary>
        /// True when this device's USB link is the one the failing HID names.
        /// </summary>
        private bool GetUSBDevice(string usbHID, out IUSBDevice usbDevice)
        {
            // A link matches only when the USB link exists and its device ID equals the HID in the
            // exception.
            usbDevice = USBDevice is not null && USBDevice.DeviceID == usbHID ? USBDevice : null;
            return usbDevice is not null;
        }

        /// <summary>
        /// Performs a device command.
        /// Adds information around the exception for easier debugging.
        /// </summary>
        private async Task PerformDeviceCommand(IDevice device, Func<IDevice, Task> command, Action onFinally = null)
        {
            try
            {
                await command(device);
            }
            catch (Exception ex)
            {
                // The base exception is used because USB errors may arrive wrapped in other
                // exceptions, such as an AggregateException.
                var baseException = ex.GetBaseException();

                if (baseException is TaskCanceledException cancelledEx)
                    throw cancelledEx;

                if (baseException is TimeoutException timeEx)
                    throw timeEx;

                // A USB command failure always leaves this block as an InvalidOperationException
                // whose inner exception is the USB exception.
                if (baseException is USBCommandException usbEx)
                {
                    try
                    {
                        var hasError = GetUSBDevice(usbEx.usbHID, out var usbDevice);
                        var info = usbEx.errorInfo;

                        if (hasError)
                            throw new System.InvalidOperationException(string.Format("Error USB HID {0}/{1}|{2} => {3}; {4}", ex.HResult, usbEx.hResult, info.productName, info.title, info.call, ex), ex);
                        else throw new System.InvalidOperationException(string.Format("Error USB HID {0}/{1}|{2} not found => {3}; {4}", ex.HResult, usbEx.hResult, info.productName, info.title, info.call, ex), baseException);
                    }
                    catch (Exception castEx)
                    {
                        throw new System.InvalidOperationException(string.Format("Invalid USB exception: {0}", usbEx.GetBaseException().Message), usbEx);
                    }
                }
                else
                    throw new System.InvalidOperationException(string.Format("Error of type {0} with message '{1}'", baseException.GetType(), ex.Message), ex);
            }
            finally
            {
                // Runs after success, after a failure and after cancellation, which is how
                // UpdateFirmware always raises its end event.
                onFinally?.Invoke();
            }
        }

        /// <summary>
        /// Internal so a child device can pass its EMF change up to this object through
        /// WiFiDevice_onEmfResidualStateChanged.
        /// </summary>
        internal void RaiseOnEmfResidualStateChanged()
        {
            onEmfResidualStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Used by the log templates and exception messages in this class, so its parts come from
        /// the last values copied from a link.
        /// </summary>
        public override string ToString() => DisplayNameWithID + " (" + DeviceName + ")";
    }
}
