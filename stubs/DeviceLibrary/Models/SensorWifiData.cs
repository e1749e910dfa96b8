// Stands in for the device library's SensorWifiData: the sensors a Wi-Fi hub reported in its last
// packet.
using EntityTypes.LiveInputFrames;

namespace DeviceLibrary.Models
{
    public class SensorWifiData
    {
        public SensorHubFrameMCU[] Sensors { get; set; }
    }
}
