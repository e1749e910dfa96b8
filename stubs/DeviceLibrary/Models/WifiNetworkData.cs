// Stands in for the device library's Wi-Fi network records: IWifiNetworkData, a network a hub
// found in a scan (WifiScanData) and one named by hand (WifiNetworkData).
namespace DeviceLibrary.Models
{
    public interface IWifiNetworkData
    {
        string SSID { get; }
        RsiBandType RsiBand { get; }
        SecurityType SecurityType { get; }
    }

    public class WifiNetworkData : IWifiNetworkData
    {
        public string SSID { get; }
        public RsiBandType RsiBand { get; }
        public SecurityType SecurityType { get; }

        public WifiNetworkData(string ssid, RsiBandType rsiBand, SecurityType securityType)
        {
            SSID = ssid;
            RsiBand = rsiBand;
            SecurityType = securityType;
        }
    }

    public class WifiScanData : IWifiNetworkData
    {
        public string SSID { get; set; }
        public RsiBandType RsiBand { get; set; }
        public SecurityType SecurityType { get; set; }
    }
}
