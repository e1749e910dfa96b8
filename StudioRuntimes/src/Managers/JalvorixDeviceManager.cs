#define USE_DEVICE_FIRMWARE_UPDATES

using DeviceLibrary.Interfaces;
using EntityTypes;
using Serilog;
using StudioRuntimes.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Abstractions.Generics;
using Entities.Persistence.Notifications;
using StudioRuntimes.JalvorixDevices;

namespace StudioRuntimes.Managers;

public class JalvorixDeviceManager : IJalvorixDeviceManager, IDisposable
{
    private readonly EventList<IJalvorixDevice> _devices = new();
    private readonly IUSBManager _usbManager;
    private readonly IWiFiManager _wifiManager;
    private readonly ILogger _logger;

    public event EventHandler<DeviceAddedRemovedArgs>? onAnyDeviceAddedOrRemoved;

    public IReadOnlyEventList<IJalvorixDevice> Devices => _devices;
    public DeviceLibrary.WiFi.MotionEngineDeviceServiceTCPDeviceListener MotionEngine => ((DeviceLibrary.WiFi.WiFiManager)_wifiManager).MotionEngineListener;

    public JalvorixDeviceManager(ILogger logger, IUSBManager usbManager, IWiFiManager wiFiManager)
    {
        _logger = logger.ForContext<JalvorixDeviceManager>();

        _usbManager = usbManager;
        _wifiManager = wiFiManager;

        if (_usbManager is not null)
        {
            if (_usbManager.ConnectedDevices != null)
            {
                _usbManager.ConnectedDevices.onItemAdded += OnDeviceAdded;
                _usbManager.ConnectedDevices.onItemRemoved += OnDeviceRemoved;
            }
            _usbManager.onDeviceError += UsbManager_onDeviceError;
        }
        if (_wifiManager is not null)
        {
            if (_wifiManager.ConnectedDevices != null)
            {
                _wifiManager.ConnectedDevices.onItemAdded += OnDeviceAdded;
                _wifiManager.ConnectedDevices.onItemRemoved += OnDeviceRemoved;
            }
        }
    }

    public void Dispose()
    {
        foreach (var jalvorixDevice in _devices)
        {
            jalvorixDevice.Dispose();
        }

        // Let go of the listeners so we are able to add a new JalvorixDeviceManager
        // when creating another StudioSession, just having "dispose" is
        // not enough, so the listeners added in the constructor above
        // are removed here:
        if (_usbManager is not null)
        {
            if (_usbManager.ConnectedDevices != null)
            {
                _usbManager.ConnectedDevices.onItemAdded -= OnDeviceAdded;
                _usbManager.ConnectedDevices.onItemRemoved -= OnDeviceRemoved;
            }
            _usbManager.onDeviceError -= UsbManager_onDeviceError;
        }

        if (_wifiManager is not null)
        {
            if (_wifiManager.ConnectedDevices != null)
            {
                _wifiManager.ConnectedDevices.onItemAdded -= OnDeviceAdded;
                _wifiManager.ConnectedDevices.onItemRemoved -= OnDeviceRemoved;
            }
        }
    }

    private void JalvorixDevice_onDeviceIDSet(object? sender, ConnectionType e)
    {
        var device = sender as IJalvorixDevice;

        if (_devices.SingleOrDefault(x => !x.Equals(device) && x.DeviceID == device!.DeviceID) is JalvorixDevice deviceWithMatchingID)
        {
            _devices.Remove(device!);
            deviceWithMatchingID.AddDeviceType(device, e);
        }
    }

    private async void JalvorixDevice_onFirmwareUpdate(object? sender, FirmwareUpdateEventArgs args)
    {
        if (args.DeviceIP is not null)
            SetIPAddressAsBlacklisted(args.DeviceIP, args.IsUpdating);

        await SetListenForDevices(ConnectionType.USB, !args.IsUpdating);
    }

    private void UsbManager_onDeviceError(object? sender, string errorMessage) => NotificationSystem.Log(errorMessage, NotificationType.Error);

    #region Public methods
    public bool HasAnyDevices => _devices.Count > 0;

    public bool TryGetJalvorixDevice(IInputDevice inputDevice, out IJalvorixDevice? device)
    {
        return TryGetJalvorixDevice<IJalvorixDevice>(inputDevice, out device);
    }

    public bool TryGetDeviceOfType<T>(IInputDevice inputDevice, out T? device) where T : IInputDevice
    {
        if (TryGetJalvorixDevice(inputDevice, out IJalvorixDevice? jalvorixDevice))
        {
            if (jalvorixDevice is T jalvorixDev) { device = jalvorixDev; return true; }
            if (jalvorixDevice!.WiFiDevice is T wifiDev) { device = wifiDev; return true; }
            if (jalvorixDevice!.USBDevice is T usbDev) { device = usbDev; return true; }
        }

        device = default;
        return false;
    }

    /// <summary>
    /// Attempts to find matching smartglove for given device.
    /// </summary>
    /// <param name="smartglove"></param>
    /// <param name="otherSmartglove"></param>
    public bool TryGetMatchingSmartglovePair(IJalvorixDevice smartglove, out IJalvorixDevice otherSmartglove)
    {
        // Ensure WifiDevice is a smartglove
        if (!(smartglove.WiFiDevice is ISmartgloveDevice)) throw new InvalidOperationException("Device is not of type ISmartgloveDevice");

        // Find match with matching HubSerialNumber
        otherSmartglove = _devices.SingleOrDefault(x => x.HubSerialNumber == smartglove.HubSerialNumber);

        if (otherSmartglove != null && !(otherSmartglove.WiFiDevice is ISmartgloveDevice)) throw new InvalidOperationException("Found device pair is not of type ISmartgloveDevice");

        return otherSmartglove != null;
    }

    public DeviceLibrary.Models.FirmwareVersion GetLatestCoilFirmwareVersion() => DeviceLibrary.Helpers.DeviceLibraryHelper.GetLatestAvailableCoilFirmwareVersion(_usbManager.FirmwareFolderPath);
    #endregion

    #region Utility methods
    private T? GetDevice<T>(IInputDevice inputDevice) where T : IJalvorixDevice
    {
        // Attempt to find JalvorixDevice via DeviceID
        if (!string.IsNullOrWhiteSpace(inputDevice.DeviceID))
        {
            var jalvorixDevice = _devices.SingleOrDefault(x => x.DeviceID == inputDevice.DeviceID);

            // Check in child devices as well
            if (jalvorixDevice is null)
            {
                jalvorixDevice = _devices.SelectMany(x => x.ChildDevices).SingleOrDefault(x => x.DeviceID == inputDevice.DeviceID);
            }

            return (T?)jalvorixDevice;
        }

        // Attempt to find JalvorixDevice via Devices
        if (inputDevice is IDevice device)
        {
            var jalvorixDevice = _devices.SingleOrDefault(x => x.HasDevice(device));

            // Check in child devices as well
            if (jalvorixDevice is null)
            {
                jalvorixDevice = _devices.SelectMany(x => x.ChildDevices).SingleOrDefault(x => x.HasDevice(device));
            }

            return (T?)jalvorixDevice;
        }

        // No JalvorixDevice found
        return default;
    }

    private bool TryGetJalvorixDevice<T>(IInputDevice inputDevice, out T? device) where T : IJalvorixDevice
    {
        device = GetDevice<T>(inputDevice);
        return device != null;
    }

    private void OnDeviceAdded(object? sender, IDevice device)
    {
        if (TryGetJalvorixDevice(device, out JalvorixDevice jalvorixDevice))
        {
            jalvorixDevice!.AddDeviceType(device);
            _logger.Information("Adding new {DeviceType} device to {Device}", device.GetConnectionType(), jalvorixDevice);
        }
        else
        {
            var newJalvorixDevice = device switch
            {
                ISmartsuitProDevice smartsuitProDevice => new JalvorixSmartsuitProDevice(_logger, smartsuitProDevice, _usbManager.FirmwareFolderPath, _usbManager.LogFolderPath),   // Jalvorix.Smartsuitpro
                ISmartgloveDevice smartgloveDevice => new JalvorixSmartgloveDevice(_logger, smartgloveDevice, _usbManager.FirmwareFolderPath, _usbManager.LogFolderPath),       // Jalvorix.Smartglove
                _ => new JalvorixDevice(_logger, device, _usbManager.FirmwareFolderPath, _usbManager.LogFolderPath)                                                 // For other devices that inherit directly from IDevice
            };
#if USE_DEVICE_FIRMWARE_UPDATES
            newJalvorixDevice.onFirmwareUpdate += JalvorixDevice_onFirmwareUpdate;
            newJalvorixDevice.onDeviceIDSet += JalvorixDevice_onDeviceIDSet;
#endif
            _logger.Information("Adding new device {Device} to devices list", newJalvorixDevice);
            _devices.Add(newJalvorixDevice);
            onAnyDeviceAddedOrRemoved?.Invoke(this, new DeviceAddedRemovedArgs(newJalvorixDevice, device.GetConnectionType(), true));
        }
    }


    private void OnDeviceRemoved(object? sender, IDevice device)
    {
        if (!TryGetJalvorixDevice<JalvorixDevice>(device, out var jalvorixDevice))
            throw new InvalidOperationException("Could not find matching IJalvorixDevice to remove from devices list: " + device.GetLogInfo());

        jalvorixDevice!.RemoveDeviceType(device);
        _logger.Information("Removing {DeviceType} device from {Device}", device.GetConnectionType(), jalvorixDevice);

        // If no more connections left for this device, dispose and remove from list
        if (jalvorixDevice.HasAnyConnection) return;

#if USE_DEVICE_FIRMWARE_UPDATES
        jalvorixDevice.onFirmwareUpdate -= JalvorixDevice_onFirmwareUpdate;
        jalvorixDevice.onDeviceIDSet -= JalvorixDevice_onDeviceIDSet;
#endif
        foreach (var tracker in jalvorixDevice.ChildDevices.Cast<JalvorixDevice>())
        {
            tracker.Dispose();
        }
        jalvorixDevice.ChildDevices.Clear();

        // Remove device from list
        _logger.Information("Removing device {Device} from devices", jalvorixDevice);
        _devices.Remove(jalvorixDevice);
        onAnyDeviceAddedOrRemoved?.Invoke(this, new DeviceAddedRemovedArgs(jalvorixDevice, device.GetConnectionType(), false));
    }

    private void SetIPAddressAsBlacklisted(System.Net.IPAddress iPAddress, bool blacklist)
    {
        if (iPAddress == null) throw new ArgumentNullException(nameof(iPAddress));
        if (blacklist) _wifiManager.BlacklistIPAddress(iPAddress);
        else _wifiManager.UnBlacklistIPAddress(iPAddress);
    }

    private async System.Threading.Tasks.Task SetListenForDevices(ConnectionType connectionType, bool listen)
    {
        IDeviceManager deviceManager = connectionType switch
        {
            ConnectionType.USB => _usbManager,
            ConnectionType.WIFI => _wifiManager,
            _ => throw new ArgumentOutOfRangeException(nameof(connectionType), connectionType, null)
        };

        if (listen) await deviceManager.StartListening();
        else await deviceManager.StopListening();
    }
    #endregion
}

public class DeviceAddedRemovedArgs : EventArgs
{
    public IJalvorixDevice Device { get; }
    public ConnectionType ConnectionType { get; }
    public bool Added { get; }

    public DeviceAddedRemovedArgs(IJalvorixDevice device, ConnectionType connectionType, bool added)
    {
        Device = device;
        ConnectionType = connectionType;
        Added = added;
    }
}
