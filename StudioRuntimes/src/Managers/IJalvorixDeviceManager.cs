using System;
using DeviceLibrary.Models;
using Entities.Abstractions.Generics;
using EntityTypes;
using StudioRuntimes.JalvorixDevices;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Declares the list of known devices, read-only to callers, with lookups mapping an
    /// IInputDevice to a device, matching a smartglove's pair, and the latest coil firmware
    /// version.
    /// </summary>
    public interface IJalvorixDeviceManager
    {
        event EventHandler<DeviceAddedRemovedArgs> onAnyDeviceAddedOrRemoved;

        IReadOnlyEventList<IJalvorixDevice> Devices { get; }
        bool HasAnyDevices { get; }

        bool TryGetJalvorixDevice(IInputDevice inputDevice, out IJalvorixDevice device);
        bool TryGetDeviceOfType<T>(IInputDevice inputDevice, out T device) where T : IInputDevice;
        bool TryGetMatchingSmartglovePair(IJalvorixDevice smartglove, out IJalvorixDevice otherSmartglove);
        FirmwareVersion GetLatestCoilFirmwareVersion();
    }
}
