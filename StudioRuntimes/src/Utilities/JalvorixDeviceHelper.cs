/*
 * Extension helpers for device connections and display. They map devices to connection types, rank
 * host network interfaces and scanned WiFi bands, and expand an auto-connect request into an
 * ordered list of network configurations to try. GetNetworkConfigsToTry brings the ranking
 * together: it orders interfaces with GetNetworkInterfaceScore and scanned networks with
 * GetRsiBandPriority, then emits every combination of DHCP mode, network and interface. The other
 * methods check smartglove pairs by hub serial number, build connection-change text, decide when
 * status messages show and when a device is loading, and resolve display names, falling back to
 * the device library for devices that are not Jalvorix devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using Entities.Connection;
using Entities.Extensions;
using EntityTypes;
using Serilog;
using StudioRuntimes.Managers;
using StudioRuntimes.JalvorixDevices;

namespace StudioRuntimes.Utilities
{
    public static class JalvorixDeviceHelper
    {
        /// <summary>
        /// Order matters: an interface's score subtracts the index of the first range that contains
        /// its address, so the first range ranks best with a score of 0.
        /// </summary>
        private static readonly List<IPAddressRange> s_favoredIpRanges = new List<IPAddressRange>()
        {
            new IPAddressRange("192.168.0.0", "192.168.0.16"), // 192.168.0.0 -> 192.168.0.16
            new IPAddressRange("10.0.0.0", "10.0.0.8"), // 10.0.0.0 -> 10.0.0.8
            new IPAddressRange("172.16.0.0", "172.16.0.12"), // 172.16.0.0 -> 172.16.0.12
        };

        /// <summary>
        /// Compared as the uppercase hexadecimal text produced by ToString("X"), because
        /// IsSANESmartglove matches it against the string HubProductionAssemblyNumber.
        /// </summary>
        internal const uint SMARTGLOVE_SANE_PROD_ASSY = 60200000;
        /// <summary>
        /// WiFi is tested first, so a device that implements both interfaces reports WIFI; any
        /// other kind of device throws NotImplementedException with its type name.
        /// </summary>
        internal static ConnectionType GetConnectionType(this IDevice device) =>
            device is IWiFiDevice ? ConnectionType.WIFI :
            device is IUSBDevice ? ConnectionType.USB :
            throw new NotImplementedException(device.GetType().ToString());

        /// <summary>
        /// Unlisted device types throw rather than return false, so every new InputDeviceTypes
        /// value needs a case here.
        /// </summary>
        public static bool CanPairToActor(this InputDeviceTypes inputDeviceType) =>
            inputDeviceType switch
            {
                InputDeviceTypes.OPTITRACK => true,
                InputDeviceTypes.SMARTGLOVE_LEFT => true,
                InputDeviceTypes.SMARTGLOVE_RIGHT => true,
                InputDeviceTypes.COIL_PRO => true,
                InputDeviceTypes.KINECT => false,
                InputDeviceTypes.PERCEPTION_NEURON => false,
                _ => throw new NotImplementedException(inputDeviceType.ToString()),
            };

        /// <summary>
        /// A higher value means preferred; GetNetworkConfigsToTry sorts descending, so 5 GHz comes
        /// first, then 2.4 GHz, then BAND_NONE, and any other band last.
        /// </summary>
        internal static int GetRsiBandPriority(this RsiBandType band)
        {
            return band switch
            {
                RsiBandType.BAND_5 => 3,
                RsiBandType.BAND_24 => 2,
                RsiBandType.BAND_NONE => 1,
                _ => 0,
            };
        }

        /// <summary>
        /// The score is zero or negative and interfaces are sorted descending. For example, an
        /// address in the third favored range scores -2 and one outside every range scores -10, so
        /// the descending sort puts the highest scores first.
        /// </summary>
        internal static int GetNetworkInterfaceScore(this System.Net.NetworkInformation.NetworkInterface networkInterface)
        {
            int score = 0;

            // Only the interface's first local IPv4 address is scored.
            System.Net.IPAddress ipAddress = NetworkHelper.GetFirstLocalIPv4(networkInterface);

            // The break keeps only the first matching range; with no match, the -10 below ranks
            // the interface after every favored one.
            bool foundMatch = false;
            for (int i = 0; i < s_favoredIpRanges.Count; i++)
            {
                if (!s_favoredIpRanges[i].Contains(ipAddress)) continue;

                score -= i;
                foundMatch = true;
                break;
            }

            if (!foundMatch) score -= 10;

            return score;
        }

        /// <summary>
        /// Builds the ordered list of connection attempts. DHCP mode is the outer loop, the scanned
        /// network the middle and the interface the inner, so every STANDARD_DHCP attempt comes
        /// before any MANUAL_STATIC_IP one. For example, 2 interfaces and 2 scanned networks give 2
        /// × 2 × 2 = 8 configurations, and the first is standard DHCP on the best band through the
        /// best-scored interface.
        /// </summary>
        internal static List<NetworkConfiguration> GetNetworkConfigsToTry(
            this IJalvorixDevice device,
            AutoWifiConnectInput input)
        {
            List<NetworkConfiguration> autoConfigurations = new List<NetworkConfiguration>();

            DhcpMode[] dhcpModes = new DhcpMode[]
            {
                DhcpMode.STANDARD_DHCP,
                DhcpMode.MANUAL_STATIC_IP,
            };

            // Virtual adapters are dropped and the rest are sorted best score first, which sets
            // the order of ReceiverIp values within each band.
            IEnumerable<System.Net.NetworkInformation.NetworkInterface> allNetworkInterfaces = NetworkHelper
                .GetAllValidNetworkInterfaces()
                .Where(x => !NetworkHelper.IsVirtualNetworkInterface(x))
                .OrderByDescending(x => x.GetNetworkInterfaceScore());

            // With no interfaces the loops below would produce nothing, so this fails early with a
            // specific message.
            bool noValidNICs = allNetworkInterfaces.Count() == 0;
            if (noValidNICs) throw new InvalidOperationException("No valid network interfaces found");

            // Keeps only scanned entries whose SSID matches the requested one, with the preferred
            // band first.
            List<IWifiNetworkData> rsis = device.ScannedWifiNetworks
                .Where(x => x.SSID == input.SSID)
                .OrderByDescending(x => x.RsiBand.GetRsiBandPriority())
                .Cast<IWifiNetworkData>()
                .ToList();

            // If WiFi can't be scanned for the SSID, just try to connect with the password anyway using defaults
            if (rsis.Count == 0)
            {
                // Two fallback attempts with PSK security: first with no band set, then with 2.4
                // GHz.
                rsis.Add(new WifiNetworkData(input.SSID, RsiBandType.BAND_NONE, SecurityType.PSK));
                rsis.Add(new WifiNetworkData(input.SSID, RsiBandType.BAND_24, SecurityType.PSK));
            }

            foreach (DhcpMode m in dhcpModes)
            {
                foreach (IWifiNetworkData r in rsis)
                {
                    foreach (System.Net.NetworkInformation.NetworkInterface n in allNetworkInterfaces)
                    {
                        // Each attempt pairs the requested credentials and ReceiverPort with the
                        // local IPv4 of the interface being tried as ReceiverIp.
                        NetworkConfiguration networkConfiguration = new NetworkConfiguration()
                        {
                            SSID = input.SSID,
                            Password = input.Password,
                            ReceiverPort = input.ReceiverPort,
                            ReceiverIp = NetworkHelper.GetFirstLocalIPv4(n),

                            RsiBand = r.RsiBand,
                            SecurityType = r.SecurityType,
                            DhcpMode = m
                        };
                        autoConfigurations.Add(networkConfiguration);
                    }
                }
            }

            if (autoConfigurations.Count == 0) throw new InvalidOperationException("Could not generate any network configurations to try");

            return autoConfigurations;
        }

        /// <summary>
        /// Short-circuits: it returns false when either glove child is missing, which can leave
        /// sgLeft set while sgRight stays null. The pair check runs, and can throw, only when both
        /// children exist.
        /// </summary>
        public static bool HasInvalidSmartglovesPair(this IJalvorixDevice rkkDevice, out IJalvorixDevice sgLeft, out IJalvorixDevice sgRight)
        {
            sgLeft = null;
            sgRight = null;
            return rkkDevice.TryGetChildInputDevice(InputDevices.SMARTGLOVE_LEFT_HAND, out sgLeft) &&
                rkkDevice.TryGetChildInputDevice(InputDevices.SMARTGLOVE_RIGHT_HAND, out sgRight) &&
                IsInvalidSmartglovesPair(sgLeft, sgRight);
        }

        /// <summary>
        /// A pair is invalid when the two gloves report different hub serial numbers; a null glove
        /// or one on the wrong side throws instead of returning a result.
        /// </summary>
        public static bool IsInvalidSmartglovesPair(IJalvorixDevice sgLeft, IJalvorixDevice sgRight)
        {
            if (sgLeft == null) throw new ArgumentNullException(nameof(sgLeft));
            if (sgLeft.InputDevice != InputDevices.SMARTGLOVE_LEFT_HAND) throw new InvalidOperationException(
                $"{nameof(sgLeft)} is input device {sgLeft.InputDevice}, expected {InputDevices.SMARTGLOVE_LEFT_HAND}");

            if (sgRight == null) throw new ArgumentNullException(nameof(sgRight));
            if (sgRight.InputDevice != InputDevices.SMARTGLOVE_RIGHT_HAND) throw new InvalidOperationException(
                $"{nameof(sgRight)} is input device {sgRight.InputDevice}, expected {InputDevices.SMARTGLOVE_RIGHT_HAND}");

            return sgLeft.HubSerialNumber != sgRight.HubSerialNumber;
        }

        /// <summary>
        /// This ISmartgloveDevice overload applies only the hub serial comparison, with no null or
        /// side checks.
        /// </summary>
        public static bool IsInvalidSmartglovesPair(
            ISmartgloveDevice sgLeft,
            ISmartgloveDevice sgRight) =>
            sgLeft.HubSerialNumber != sgRight.HubSerialNumber;

        /// <summary>
        /// True only for a generic smartglove whose hub production assembly number equals the
        /// constant written in hex.
        /// </summary>
        public static bool IsSANESmartglove(this IJalvorixDevice device) =>
            device.InputDeviceGeneric == InputDevices.SMARTGLOVE &&
            device.HubProductionAssemblyNumber == SMARTGLOVE_SANE_PROD_ASSY.ToString("X");

        public static string GetDeviceConnectionChangedMessage(
            this IJalvorixDevice device,
            bool deviceAdded,
            ConnectionType connectionType
        ) => GetDeviceConnectionChangedMessage(device.DisplayName, deviceAdded, connectionType);

        /// <summary>
        /// For example, a device named Glove that is added over WIFI gives "Glove connected via"
        /// followed by the WIFI description from GetDescription.
        /// </summary>
        public static string GetDeviceConnectionChangedMessage(string deviceName, bool deviceAdded, ConnectionType connectionType) =>
                $"{deviceName} {(deviceAdded ? "connected via" : "disconnected from")} {connectionType.GetDescription()}";

        public static bool GetShowStatusMessage(this IJalvorixDevice device)
        {
            // A null device or a blank message hides the status; the null-conditional keeps a null
            // device from throwing here.
            if (String.IsNullOrWhiteSpace(device?.StatusMessage)) return false;

            // The message shows only while connecting, after a failure, after a disconnect, or for
            // any status not listed here.
            return device.Status switch
            {
                DeviceStatus.INVALID => false,
                DeviceStatus.INITIALIZING => false,
                DeviceStatus.CONNECTING_TO_NETWORK => true,
                DeviceStatus.CONNECTED => false,
                DeviceStatus.CONNECTION_FAILED => true,
                DeviceStatus.DISCONNECTED => true,
                _ => true
            };
        }

        /// <summary>
        /// A null device gives a null status, which matches no case and returns false; CONNECTED
        /// counts as loading, as does CONNECTING_TO_NETWORK.
        /// </summary>
        public static bool IsDeviceLoading(this IJalvorixDevice device) => device?.Status switch
        {
            DeviceStatus.CONNECTING_TO_NETWORK => true,
            DeviceStatus.CONNECTED => true,

            _ => false
        };

        /// <summary>
        /// Gets display name with ID suffix for a device that may or may not BE an IJalvorixDevice
        /// </summary>
        public static string GetDisplayName(this IInputDevice inputDevice, IJalvorixDeviceManager deviceManager, bool includeDeviceID = true)
        {
            // A direct Jalvorix device is used as it is. Otherwise the manager, when one is given,
            // looks up the matching Jalvorix device, and if both fail the device library builds
            // the name.
            if (inputDevice is IJalvorixDevice rkkDevice || (deviceManager != null && deviceManager.TryGetJalvorixDevice(inputDevice, out rkkDevice)))
                return includeDeviceID ? rkkDevice.DisplayNameWithID : rkkDevice.DisplayName;

            return DeviceLibraryHelper.GetDeviceDisplayName(inputDevice, includeDeviceID);
        }
    }
}
