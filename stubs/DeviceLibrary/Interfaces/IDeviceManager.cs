// Stands in for the device library's IDeviceManager: finds devices on one kind of link and keeps
// the list of those connected.
using System.Threading.Tasks;
using Entities.Connection.Receivers;

namespace DeviceLibrary.Interfaces
{
    public interface IDeviceManager : IReceiver
    {
        DeviceList ConnectedDevices { get; }

        Task<bool> StartListening();
        Task<bool> StopListening();
    }
}
