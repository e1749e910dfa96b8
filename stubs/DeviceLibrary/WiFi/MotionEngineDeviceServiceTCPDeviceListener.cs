// Stands in for the device library's listener of the hubs' device service over TCP. The stand-in
// hubs are reached only through their UDP packets, so it listens to nothing.
namespace DeviceLibrary.WiFi
{
    public class MotionEngineDeviceServiceTCPDeviceListener
    {
    }
}
