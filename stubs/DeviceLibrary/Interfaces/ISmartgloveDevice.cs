// Stands in for the device library's ISmartgloveDevice: a glove hub, left or right.
using EntityTypes;

namespace DeviceLibrary.Interfaces
{
    public interface ISmartgloveDevice : IDevice, ISmartgloveInputDevice
    {
    }
}
