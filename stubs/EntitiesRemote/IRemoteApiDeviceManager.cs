// Stands in for the remote-API device library's device manager interface: phone apps that talk
// to the studio over UDP connect and disconnect through it.
using System;
using Entities.Abstractions.Remote;

namespace EntitiesRemote
{
    public interface IRemoteApiDeviceManager
    {
        event EventHandler<DeviceConnectionUpdateArgs> onDeviceConnected;
        event EventHandler<DeviceConnectionUpdateArgs> onDeviceDisconnected;

        bool StartListening();
        void StopListening();
    }
}
