// Stands in for the device library's WiFiManager: listens for hub packets on a UDP port on
// 127.0.0.1, decodes them (suit and glove frames) and hands each frame on through onDataProcessed.
// Each hub that sends a frame with a device ID is added to ConnectedDevices as a Wi-Fi device; no
// other devices are found. Listening starts with StartListening.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DeviceLibrary.Interfaces;
using DeviceLibrary.implementation.wifi;
using Entities.Connection.DataTransport;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using EntityTypes.LiveInputFrames;
using Serilog;

namespace DeviceLibrary.WiFi
{
    public class WiFiManager : IWiFiManager
    {
        public const int DEFAULT_PORT = 14041;

        public event EventHandler<DataTransportResult<SensorHubFrame>> onDataProcessed;

        public DeviceList ConnectedDevices { get; } = new DeviceList();
        public MotionEngineDeviceServiceTCPDeviceListener MotionEngineListener { get; } = new MotionEngineDeviceServiceTCPDeviceListener();
        public int Port { get; }
        public bool IsListening => _transport?.isListening ?? false;

        private readonly ILogger _logger = Log.ForContext<WiFiManager>();
        private readonly EmulatedSensorHubDataSerializer _deserializer = new EmulatedSensorHubDataSerializer();
        private readonly HashSet<IPAddress> _blacklist = new HashSet<IPAddress>();
        private readonly Dictionary<string, WiFiHubDevice> _devices = new Dictionary<string, WiFiHubDevice>();
        private readonly object _lock = new object();
        private UdpTransport _transport;
        private CancellationTokenSource _cancellationTokenSource;

        public WiFiManager(int port = DEFAULT_PORT)
        {
            Port = port;
        }

        public Task<bool> StartListening()
        {
            lock (_lock)
            {
                if (_transport != null) return Task.FromResult(true);

                _cancellationTokenSource = new CancellationTokenSource();
                var transport = new UdpTransport();
                transport.onDataReceived += Transport_onDataReceived;
                if (!transport.StartListening(Port, _cancellationTokenSource.Token, IPAddress.Loopback))
                {
                    transport.onDataReceived -= Transport_onDataReceived;
                    _logger.Error("Could not listen for hub packets on 127.0.0.1:{Port}", Port);
                    return Task.FromResult(false);
                }

                _transport = transport;
                _logger.Information("Listening for hub packets on 127.0.0.1:{Port}", Port);
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Stops listening; the hubs found are removed from ConnectedDevices.
        /// </summary>
        public async Task<bool> StopListening()
        {
            UdpTransport transport;
            lock (_lock)
            {
                transport = _transport;
                _transport = null;
            }
            if (transport == null) return true;

            transport.onDataReceived -= Transport_onDataReceived;
            _cancellationTokenSource.Cancel();
            var stopped = await transport.StopListening();

            List<WiFiHubDevice> removed;
            lock (_lock)
            {
                removed = new List<WiFiHubDevice>(_devices.Values);
                _devices.Clear();
            }
            foreach (var device in removed) ConnectedDevices.Remove(device);

            return stopped;
        }

        public Task<bool> Abort() => StopListening();

        public void Dispose() => StopListening().GetAwaiter().GetResult();

        public void BlacklistIPAddress(IPAddress ipAddress)
        {
            lock (_blacklist) _blacklist.Add(ipAddress);
        }

        public void UnBlacklistIPAddress(IPAddress ipAddress)
        {
            lock (_blacklist) _blacklist.Remove(ipAddress);
        }

        private void Transport_onDataReceived(object sender, DataTransportResult packet)
        {
            lock (_blacklist)
                if (_blacklist.Contains(packet.endPoint.Address)) return;

            SensorHubFrame frame;
            try
            {
                frame = _deserializer.DeserializeBytes(packet.data);
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Dropped a packet of {Length} bytes from {EndPoint} that is no hub frame", packet.data?.Length ?? 0, packet.endPoint);
                return;
            }
            if (frame == null) return;

            UpdateDevice(frame, packet.endPoint);
            onDataProcessed?.Invoke(this, new DataTransportResult<SensorHubFrame>(frame, packet.endPoint));
        }

        private void UpdateDevice(SensorHubFrame frame, IPEndPoint endPoint)
        {
            if (string.IsNullOrEmpty(frame.UserProductID)) return;

            WiFiHubDevice device;
            bool added = false;
            lock (_lock)
            {
                if (!_devices.TryGetValue(frame.UserProductID, out device))
                {
                    device = frame.isSmartsuit
                        ? new WiFiSmartsuitProDevice(frame, endPoint)
                        : new WiFiSmartgloveDevice(frame, endPoint);
                    _devices.Add(frame.UserProductID, device);
                    added = true;
                }
            }

            device.Update(frame, endPoint);
            if (added)
            {
                _logger.Information("Hub {Device} found", device);
                ConnectedDevices.Add(device);
            }
        }
    }
}
