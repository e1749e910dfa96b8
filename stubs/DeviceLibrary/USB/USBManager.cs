// Stands in for the device library's USB manager: there is no USB access here. The suits the host
// names in the setting "DeviceLibrary.USBSuitIds" (a list of suit ids, read when the manager is
// made; none by default) are taken to be plugged in: StartListening adds each to ConnectedDevices
// once, as an implementation.usb.USBSmartsuitProDevice, and initializes it. They stay while the
// manager does not listen (as during a firmware update). It holds the firmware and log folders the
// devices' commands use.
using System;
using System.Linq;
using System.Threading.Tasks;
using DeviceLibrary.implementation.usb;
using DeviceLibrary.Interfaces;
using Jalvorix.Configuration;

namespace DeviceLibrary.USB
{
    public class USBManager : IUSBManager
    {
        public const string USB_SUIT_IDS_SETTING = "DeviceLibrary.USBSuitIds";

        public event EventHandler<string> onDeviceError;

        public DeviceList ConnectedDevices { get; } = new DeviceList();
        public string FirmwareFolderPath { get; }
        public string LogFolderPath { get; }
        public bool IsListening { get; private set; }

        private readonly string[] _suitIDs;

        public USBManager(string firmwareFolderPath, string logFolderPath)
        {
            FirmwareFolderPath = firmwareFolderPath;
            LogFolderPath = logFolderPath;
            _suitIDs = SettingsManager.Current.GetValue(USB_SUIT_IDS_SETTING, new string[0]);
        }

        public async Task<bool> StartListening()
        {
            IsListening = true;
            foreach (var suitID in _suitIDs)
            {
                if (ConnectedDevices.Any(device => device.DeviceID == suitID)) continue;
                var suit = new USBSmartsuitProDevice(suitID);
                ConnectedDevices.Add(suit);
                await suit.InitializeDevice();
            }
            return true;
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
