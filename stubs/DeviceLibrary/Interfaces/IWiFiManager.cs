// Stands in for the device library's IWiFiManager: receives hub packets over Wi-Fi and hands on
// the frames decoded from them.
using System;
using System.Net;
using Entities.Connection.DataTransport;
using EntityTypes.LiveInputFrames;

namespace DeviceLibrary.Interfaces
{
    public interface IWiFiManager : IDeviceManager
    {
        event EventHandler<DataTransportResult<SensorHubFrame>> onDataProcessed;

        /// <summary>
        /// Packets from a blacklisted address are dropped, e.g. while that hub updates firmware.
        /// </summary>
        void BlacklistIPAddress(IPAddress ipAddress);
        void UnBlacklistIPAddress(IPAddress ipAddress);
    }
}
