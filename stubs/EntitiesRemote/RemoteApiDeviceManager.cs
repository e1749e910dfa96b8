// Stands in for the remote-API device library's device manager. It listens on a UDP port on
// 127.0.0.1 for RemoteApiMessage datagrams (Json.NET, the payload bytes being the JSON of the
// intent's payload, as FaceCaptureReceiver reads them). The first message from a new endpoint
// connects a device (a Broadcast message also gives its application type and name);
// PairComplete and Unpair pair and unpair it; BroadcastStopped, a silence longer than the device
// timeout or StopListening disconnect it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Entities.Abstractions.Remote;
using Entities.Connection.DataTransport;
using Entities.Persistence.Serializer;
using EntityTypes.RemoteAPI;
using Serilog;

namespace EntitiesRemote
{
    public class RemoteApiDeviceManager : IRemoteApiDeviceManager
    {
        public static readonly TimeSpan DEFAULT_DEVICE_TIMEOUT = TimeSpan.FromSeconds(10);

        public event EventHandler<DeviceConnectionUpdateArgs> onDeviceConnected;
        public event EventHandler<DeviceConnectionUpdateArgs> onDeviceDisconnected;

        public int port { get; }
        public TimeSpan deviceTimeout { get; }
        public bool isListening => _transport?.isListening ?? false;

        private readonly ILogger _logger;
        private readonly NewtonsoftJsonSerializer _serializer = new NewtonsoftJsonSerializer();
        private readonly Dictionary<IPEndPoint, RemoteApiDevice> _devices = new Dictionary<IPEndPoint, RemoteApiDevice>();
        private readonly object _lock = new object();
        private UdpTransport _transport;
        private CancellationTokenSource _cancellationTokenSource;
        private Timer _timeoutTimer;

        public RemoteApiDeviceManager(ILogger logger, int port, TimeSpan? deviceTimeout = null)
        {
            _logger = logger.ForContext<RemoteApiDeviceManager>();
            this.port = port;
            this.deviceTimeout = deviceTimeout ?? DEFAULT_DEVICE_TIMEOUT;
        }

        public bool StartListening()
        {
            lock (_lock)
            {
                if (_transport != null) return true;

                _cancellationTokenSource = new CancellationTokenSource();
                var transport = new UdpTransport();
                transport.onDataReceived += Transport_onDataReceived;
                if (!transport.StartListening(port, _cancellationTokenSource.Token, IPAddress.Loopback))
                {
                    transport.onDataReceived -= Transport_onDataReceived;
                    _logger.Error("Could not listen for remote devices on 127.0.0.1:{Port}", port);
                    return false;
                }

                _transport = transport;
                var period = TimeSpan.FromTicks(Math.Max(deviceTimeout.Ticks / 4, TimeSpan.TicksPerMillisecond * 10));
                _timeoutTimer = new Timer(_ => DisconnectSilentDevices(), null, period, period);
                _logger.Information("Listening for remote devices on 127.0.0.1:{Port}", port);
                return true;
            }
        }

        /// <summary>
        /// Stops listening and disconnects every device; calling it again does nothing.
        /// </summary>
        public void StopListening()
        {
            UdpTransport transport;
            lock (_lock)
            {
                transport = _transport;
                _transport = null;
                _timeoutTimer?.Dispose();
                _timeoutTimer = null;
            }
            if (transport == null) return;

            transport.onDataReceived -= Transport_onDataReceived;
            _cancellationTokenSource.Cancel();
            transport.StopListening().GetAwaiter().GetResult();

            List<RemoteApiDevice> devices;
            lock (_lock)
            {
                devices = _devices.Values.ToList();
                _devices.Clear();
            }
            foreach (var device in devices) Disconnect(device);
        }

        private void Transport_onDataReceived(object sender, DataTransportResult packet)
        {
            RemoteApiMessage message;
            try
            {
                message = _serializer.Deserialize<RemoteApiMessage>(packet.data);
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Dropped a datagram of {Length} bytes from {EndPoint} that is no remote API message", packet.data?.Length ?? 0, packet.endPoint);
                return;
            }
            if (message == null) return;

            RemoteApiDevice device;
            bool added = false;
            lock (_lock)
            {
                if (!_devices.TryGetValue(packet.endPoint, out device))
                {
                    if (message.intent == Intent.BroadcastStopped) return;
                    device = new RemoteApiDevice(packet.endPoint);
                    _devices.Add(packet.endPoint, device);
                    added = true;
                }
                device.lastMessageTime = DateTime.UtcNow;
            }

            if (message.intent == Intent.Broadcast && message.payload != null)
            {
                var broadcast = _serializer.Deserialize<BroadcastPayload>(message.payload);
                if (broadcast != null) device.SetBroadcast(broadcast);
            }

            if (added)
            {
                _logger.Information("Remote device {Device} connected", device);
                onDeviceConnected?.Invoke(this, new DeviceConnectionUpdateArgs(device));
            }

            switch (message.intent)
            {
                case Intent.PairComplete:
                    device.SetPaired(true);
                    break;
                case Intent.Unpair:
                    device.SetPaired(false);
                    break;
                case Intent.BroadcastStopped:
                    if (Remove(device)) Disconnect(device);
                    break;
            }
        }

        private void DisconnectSilentDevices()
        {
            var silentSince = DateTime.UtcNow - deviceTimeout;
            List<RemoteApiDevice> silent;
            lock (_lock)
            {
                silent = _devices.Values.Where(d => d.lastMessageTime < silentSince).ToList();
                foreach (var device in silent) _devices.Remove(device.endPoint);
            }
            foreach (var device in silent) Disconnect(device);
        }

        private bool Remove(RemoteApiDevice device)
        {
            lock (_lock) return _devices.Remove(device.endPoint);
        }

        private void Disconnect(RemoteApiDevice device)
        {
            device.SetPaired(false);
            _logger.Information("Remote device {Device} disconnected", device);
            onDeviceDisconnected?.Invoke(this, new DeviceConnectionUpdateArgs(device));
        }
    }
}
