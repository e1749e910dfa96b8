// Stands in for the device library's IIntegratedSmartgloveDevice: a glove reached through a suit's
// hub.
namespace DeviceLibrary.Interfaces
{
    public interface IIntegratedSmartgloveDevice : ISmartgloveDevice
    {
    }
}
