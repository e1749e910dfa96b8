// Stands in for the device library's NetworkConfiguration and its enums: the Wi-Fi settings
// written to a hub over USB, and the address it sends its packets to.
using System.Net;

namespace DeviceLibrary.Models
{
    public class NetworkConfiguration
    {
        public string SSID { get; set; }
        public string Password { get; set; }
        public RsiBandType RsiBand { get; set; }
        public SecurityType SecurityType { get; set; }
        public DhcpMode DhcpMode { get; set; }
        public IPAddress DeviceIp { get; set; }
        public IPAddress GatewayIp { get; set; }
        public IPAddress ReceiverIp { get; set; }
        public int ReceiverPort { get; set; }

        /// <summary>
        /// Leaves the password out, as this is logged.
        /// </summary>
        public override string ToString() =>
            $"SSID={SSID}, Band={RsiBand}, Security={SecurityType}, Dhcp={DhcpMode}, Device={DeviceIp}, Gateway={GatewayIp}, Receiver={ReceiverIp}:{ReceiverPort}";
    }

    public enum DhcpMode
    {
        STANDARD_DHCP,
        MANUAL_STATIC_IP,
        Automatic,
    }

    public enum RsiBandType
    {
        BAND_NONE,
        BAND_24,
        BAND_5,
    }

    public enum SecurityType
    {
        PSK,
    }
}
