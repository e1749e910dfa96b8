// Stands in for the live-streaming library's frame streamer. After each world update it sends
// the transforms of the world's animated entities (each root entity with an AnimatableComponent
// and all entities below it) as one JSON datagram (Structs.LiveStreamFrame, the stand-in's own
// format) to the UDP port the host names, on 127.0.0.1 unless the host names another address.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Entities.Components.Animation;
using Entities.Enumerators;
using Entities.Persistence;
using Newtonsoft.Json;
using Serilog;
using Studio.LiveStreamFrames.Structs;

namespace Studio.LiveStreamFrames
{
    public class StudioFrameStreamer : IStudioLiveStreamer
    {
        public const string DEFAULT_ADDRESS = "127.0.0.1";

        private readonly World _world;
        private readonly ILogger _logger;
        private readonly object _lock = new object();
        private UdpClient _client;
        private IPEndPoint _endPoint;
        private long _frame;
        private bool _shutdown;

        public bool isStreaming
        {
            get { lock (_lock) return _client != null; }
        }

        public StudioFrameStreamer(World world, ILogger logger)
        {
            _world = world;
            _logger = logger.ForContext<StudioFrameStreamer>();
            _world.onWorldUpdated += World_onWorldUpdated;
        }

        public void StartStreaming(int port, string address = DEFAULT_ADDRESS)
        {
            lock (_lock)
            {
                if (_shutdown) throw new ObjectDisposedException(nameof(StudioFrameStreamer));
                _endPoint = new IPEndPoint(IPAddress.Parse(address), port);
                _client ??= new UdpClient(AddressFamily.InterNetwork);
            }
            _logger.Information("Live streaming to {EndPoint}", _endPoint);
        }

        public void StopStreaming()
        {
            lock (_lock)
            {
                _client?.Dispose();
                _client = null;
                _endPoint = null;
            }
        }

        /// <summary>
        /// Stops streaming and lets go of the world for good.
        /// </summary>
        public void ShutdownLiveStreamingService()
        {
            lock (_lock)
            {
                if (_shutdown) return;
                _shutdown = true;
            }
            _world.onWorldUpdated -= World_onWorldUpdated;
            StopStreaming();
        }

        private void World_onWorldUpdated(object sender, EventArgs e)
        {
            if (!isStreaming) return;

            var frame = new LiveStreamFrame
            {
                frame = _frame++,
                time = _world.lastPlaybackUpdateTime.GetSecondsDouble()
            };
            foreach (var root in _world.Entities)
            {
                if (root.GetComponent<AnimatableComponent>() == null) continue;
                foreach (var entity in new AllEntitiesInHierarchyEnumerable(root))
                {
                    if (entity.transform == null) continue;
                    var position = entity.transform.position;
                    var rotation = entity.transform.rotation;
                    frame.entities.Add(new LiveStreamEntity
                    {
                        name = entity.name,
                        parent = entity.parent?.name,
                        position = new[] { position.X, position.Y, position.Z },
                        rotation = new[] { rotation.X, rotation.Y, rotation.Z, rotation.W }
                    });
                }
            }

            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(frame));
            lock (_lock)
            {
                if (_client == null) return;
                try
                {
                    _client.Send(data, data.Length, _endPoint);
                }
                catch (SocketException ex)
                {
                    _logger.Warning(ex, "Could not send a live frame to {EndPoint}", _endPoint);
                }
            }
        }
    }
}
