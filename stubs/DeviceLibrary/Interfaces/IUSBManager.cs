// Stands in for the device library's IUSBManager: finds devices plugged in over USB.
using System;

namespace DeviceLibrary.Interfaces
{
    public interface IUSBManager : IDeviceManager
    {
        event EventHandler<string> onDeviceError;

        string FirmwareFolderPath { get; }
        string LogFolderPath { get; }
    }
}
