// Stands in for the device library's DeviceLibraryHelper: tells what kind of device an input
// device is (from its product ID and side), names it for display, and reads firmware versions from
// the firmware folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DeviceLibrary.Models;
using Entities.Animation.Actions.LiveActions;
using Entities.Components.LiveInput;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace DeviceLibrary.Helpers
{
    public static class DeviceLibraryHelper
    {
        // The product IDs the live input components and live actions carry.
        public const int SMARTSUIT_PRO_PRODUCT_ID = -1663953704;
        public const int SMARTGLOVE_PRODUCT_ID = 1832731038;
        public const int FACE_CAPTURE_PRODUCT_ID = -462091950;
        public const int FACE_CAPTURE_2D_PRODUCT_ID = -1256824321;
        public const int COIL_PRO_PRODUCT_ID = -1896110854;

        /// <summary>
        /// Firmware files in the firmware folder are named by kind and version, like "coil_1.2.3.bin".
        /// </summary>
        private static Regex FirmwareFileName(string kind) => new Regex("^" + kind + @"[_-]v?(\d+\.\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);

        /// <summary>
        /// With specific set, a suit is told by model and a glove by side; otherwise the generic kind
        /// (Smartsuit, Smartgloves) is given.
        /// </summary>
        public static InputDevices GetInputDevice(this IInputDevice device, bool specific)
        {
            switch (device.ProductID)
            {
                case SMARTSUIT_PRO_PRODUCT_ID:
                    if (!specific) return InputDevices.Smartsuit;
                    if (device is ISmartsuitProInputDevice suit)
                    {
                        if (suit.IsGloveReadySuit) return InputDevices.SmartsuitGloveReady;
                        if (suit.IsSmartsuitPro2) return InputDevices.SmartsuitPro2;
                    }
                    return InputDevices.SmartsuitPro;
                case SMARTGLOVE_PRODUCT_ID:
                    if (!specific) return InputDevices.Smartgloves;
                    // A glove's live action takes its side from the glove it syncs.
                    if (device is BaseLiveAction action) device = action.GetLiveInputComponent<SmartglovesComponent>();
                    if (device is ISmartgloveInputDevice glove) return glove.IsRight ? InputDevices.SmartgloveRight : InputDevices.SmartgloveLeft;
                    return InputDevices.Smartgloves;
                case COIL_PRO_PRODUCT_ID:
                    return InputDevices.CoilPro;
                case FACE_CAPTURE_PRODUCT_ID:
                case FACE_CAPTURE_2D_PRODUCT_ID:
                    return InputDevices.FaceCapture;
                default:
                    return InputDevices.Unknown;
            }
        }

        public static InputDeviceTypes GetInputDeviceType(this IInputDevice device)
        {
            switch (GetInputDevice(device, true))
            {
                case InputDevices.Smartsuit:
                case InputDevices.SmartsuitPro:
                case InputDevices.SmartsuitPro2:
                case InputDevices.SmartsuitGloveReady:
                    return InputDeviceTypes.SmartsuitPro;
                case InputDevices.SmartgloveLeft:
                    return InputDeviceTypes.SmartgloveLeft;
                case InputDevices.SmartgloveRight:
                    return InputDeviceTypes.SmartgloveRight;
                case InputDevices.CoilPro:
                    return InputDeviceTypes.COIL_PRO;
                case InputDevices.FaceCapture:
                    return InputDeviceTypes.FaceCapture;
                default:
                    return InputDeviceTypes.Unknown;
            }
        }

        public static string GetInputDeviceDisplayName(this IInputDevice device, bool specific) =>
            GetInputDevice(device, specific) switch
            {
                InputDevices.Smartsuit => "Smartsuit",
                InputDevices.SmartsuitPro => "Smartsuit Pro",
                InputDevices.SmartsuitPro2 => "Smartsuit Pro II",
                InputDevices.SmartsuitGloveReady => "Smartsuit Pro (glove ready)",
                InputDevices.Smartgloves => "Smartgloves",
                InputDevices.SmartgloveLeft => "Smartglove Left",
                InputDevices.SmartgloveRight => "Smartglove Right",
                InputDevices.CoilPro => "Coil Pro",
                InputDevices.FaceCapture => "Face Capture",
                _ => "Unknown device",
            };

        public static string GetInputDeviceTypeDisplayName(this IInputDevice device) =>
            GetInputDeviceType(device) switch
            {
                InputDeviceTypes.SmartsuitPro => "Smartsuit Pro",
                InputDeviceTypes.ValidationSmartsuit => "Validation Smartsuit",
                InputDeviceTypes.SmartgloveLeft => "Smartglove Left",
                InputDeviceTypes.SmartgloveRight => "Smartglove Right",
                InputDeviceTypes.FaceCapture => "Face Capture",
                InputDeviceTypes.COIL_PRO => "Coil Pro",
                _ => "Unknown device",
            };

        /// <summary>
        /// e.g. "Smartglove Left" or, with the ID, "Smartglove Left 0A1B".
        /// </summary>
        public static string GetDeviceDisplayName(this IInputDevice device, bool includeDeviceID)
        {
            var name = GetInputDeviceDisplayName(device, true);
            return includeDeviceID && !string.IsNullOrWhiteSpace(device.DeviceID) ? name + " " + device.DeviceID : name;
        }

        public static IMCUSensorData[] ToIMCUSensorData(IEnumerable<SensorHubFrameMCU> sensors) =>
            sensors == null ? new IMCUSensorData[0] : sensors.Select(x => (IMCUSensorData)x).ToArray();

        /// <summary>
        /// The highest version among the coil firmware files in the folder; null when there is none.
        /// </summary>
        public static FirmwareVersion GetLatestAvailableCoilFirmwareVersion(string firmwareFolderPath)
        {
            GetLatestFirmwareFile(firmwareFolderPath, "coil", out var latest);
            return latest;
        }

        /// <summary>
        /// The firmware file of the kind ("coil", "hub", "sensor") with the highest version in the
        /// folder, and that version; null when there is none.
        /// </summary>
        public static string GetLatestFirmwareFile(string firmwareFolderPath, string kind, out FirmwareVersion latest)
        {
            latest = null;
            if (string.IsNullOrWhiteSpace(firmwareFolderPath) || !Directory.Exists(firmwareFolderPath)) return null;

            string latestFile = null;
            var fileName = FirmwareFileName(kind);
            foreach (var file in Directory.EnumerateFiles(firmwareFolderPath))
            {
                var match = fileName.Match(Path.GetFileName(file));
                if (match.Success && FirmwareVersion.TryParse(match.Groups[1].Value, out var version) && version.CompareTo(latest) > 0)
                {
                    latest = version;
                    latestFile = file;
                }
            }
            return latestFile;
        }
    }
}
