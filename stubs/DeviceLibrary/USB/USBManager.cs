// Stands in for the device library's USB manager: there is no USB access here, so no device is
// ever found and ConnectedDevices stays empty. It holds the firmware and log folders the devices'
// commands use.
using System;
using System.Threading.Tasks;
using DeviceLibrary.Interfaces;

namespace DeviceLibrary.USB
{
    public class USBManager : IUSBManager
    {
        public event EventHandler<string> onDeviceError;

        public DeviceList ConnectedDevices { get; } = new DeviceList();
        public string FirmwareFolderPath { get; }
        public string LogFolderPath { get; }
        public bool IsListening { get; private set; }

        public USBManager(string firmwareFolderPath, string logFolderPath)
        {
            FirmwareFolderPath = firmwareFolderPath;
            LogFolderPath = logFolderPath;
        }

        public Task<bool> StartListening()
        {
            IsListening = true;
            return Task.FromResult(true);
        }

        public Task<bool> StopListening()
        {
            IsListening = false;
            return Task.FromResult(true);
        }

        public Task<bool> Abort() => StopListening();

        public void Dispose() => IsListening = false;
    }
}
