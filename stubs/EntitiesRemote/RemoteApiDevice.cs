// Stands in for the remote-API device library's phone device: one UDP endpoint that has sent the
// manager a message. Its application type and name come from its Broadcast message; it is paired
// after it sends PairComplete and unpaired after Unpair or when it disconnects.
using System;
using System.Net;
using Entities.Abstractions.Remote;
using EntityTypes.RemoteAPI;

namespace EntitiesRemote
{
    public class RemoteApiDevice : IJalvorixGenericDevice
    {
        public IPEndPoint endPoint { get; }
        public IPAddress endpointAddress => endPoint.Address;
        public string ApplicationType { get; private set; }
        public string deviceName { get; private set; }
        public string versionString { get; private set; }
        public bool isPaired { get; private set; }
        public DateTime lastMessageTime { get; internal set; }

        public event EventHandler<PairEventArgs> onDevicePaired;
        public event EventHandler<PairEventArgs> onDeviceUnpaired;

        public RemoteApiDevice(IPEndPoint endPoint)
        {
            this.endPoint = endPoint;
            lastMessageTime = DateTime.UtcNow;
        }

        internal void SetBroadcast(BroadcastPayload payload)
        {
            ApplicationType = payload.ApplicationType;
            deviceName = payload.deviceName;
            versionString = payload.versionString;
        }

        internal void SetPaired(bool paired)
        {
            if (isPaired == paired) return;
            isPaired = paired;
            if (paired) onDevicePaired?.Invoke(this, new PairEventArgs());
            else onDeviceUnpaired?.Invoke(this, new PairEventArgs());
        }

        public override string ToString() => $"{deviceName ?? ApplicationType ?? "device"} at {endPoint}";
    }
}
