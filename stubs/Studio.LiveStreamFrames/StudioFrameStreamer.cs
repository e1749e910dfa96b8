// Stands in for the live-streaming library's frame streamer. After each world update it sends
// the transforms of the world's animated entities (each root entity with an AnimatableComponent
// and all entities below it) as one UTF-8 JSON frame (Structs.LiveStreamFrame, the stand-in's own
// format) to the UDP port the host names, on 127.0.0.1 unless the host names another address.
// A frame is split over datagrams of at most 8192 bytes of JSON each (PART_SIZE; a scene with a
// suit and two gloves is 60-70 KB, past what one datagram holds). Each datagram is a 12-byte
// header, all little-endian: the frame number (8 bytes), the part index (2 bytes, from 0) and the
// part count (2 bytes); then the part's bytes. A receiver joins parts 0 to count-1 of one frame
// number in index order to get the frame's JSON; a frame missing a part is dropped.
using System;
using System.Buffers.Binary;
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
        public const int HEADER_SIZE = 12;
        public const int PART_SIZE = 8192;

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
            var partCount = (data.Length + PART_SIZE - 1) / PART_SIZE;
            lock (_lock)
            {
                if (_client == null) return;
                try
                {
                    for (int part = 0; part < partCount; part++)
                    {
                        var length = Math.Min(PART_SIZE, data.Length - part * PART_SIZE);
                        var datagram = new byte[HEADER_SIZE + length];
                        BinaryPrimitives.WriteInt64LittleEndian(datagram, frame.frame);
                        BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(8), (ushort)part);
                        BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(10), (ushort)partCount);
                        Array.Copy(data, part * PART_SIZE, datagram, HEADER_SIZE, length);
                        _client.Send(datagram, datagram.Length, _endPoint);
                    }
                }
                catch (SocketException ex)
                {
                    _logger.Warning(ex, "Could not send a live frame to {EndPoint}", _endPoint);
                }
            }
        }
    }
}
