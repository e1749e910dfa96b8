using System.Collections.Generic;
using Entities.Connection.DataTransport;
using Entities.JalvorixVision;
using Entities.Persistence.IWorld;
using EntityTypes.LiveInputFrames;
using InputDeviceSonyGolem.CaptureTools;
using InputDeviceSonyGolem.Receivers;
using Serilog;

namespace InputDeviceSonyGolem.World
{
    /// <summary>
    /// Receives mocopi (SMF) frames on UDP ports, one receiver a port, and syncs them into the
    /// world: definition frames set the skeleton layout of the device's buffer, motion frames are
    /// buffered and handed to the device's live action.
    /// </summary>
    public class SonyGolemInputPlugin : InputDevicePlugin
    {
        /// <summary>
        /// Product id of mocopi frames, the one SonyGolemFrameBuffer and its live component use.
        /// </summary>
        public const int PLUGIN_ID = -789080668;

        public override int pluginID => PLUGIN_ID;

        private readonly ILogger _logger;

        private readonly Dictionary<int, SonyGolemReceiver> _receivers = new Dictionary<int, SonyGolemReceiver>();

        private readonly object _lock = new object();

        public SonyGolemInputPlugin(ILogger logger)
        {
            _logger = (logger ?? Entities.Abstractions.Helper.Logger.GetLogger()).ForContext<SonyGolemInputPlugin>();
        }

        /// <summary>
        /// Creates a UDP receiver for port, or returns the one the port already has. The caller
        /// starts it listening.
        /// </summary>
        public SonyGolemReceiver AddANewReceiver(int port, string userDeviceID = SonyGolemReceiver.DEFAULT_DEVICE_NAME)
        {
            lock (_lock)
            {
                if (_receivers.TryGetValue(port, out var existing))
                    return existing;

                var receiver = new SonyGolemReceiver(new UdpTransport(), _logger, port, userDeviceID);
                receiver.onDataProcessed += OnDataProcessed;
                _receivers.Add(port, receiver);
                return receiver;
            }
        }

        public void ClearAllReceivers()
        {
            lock (_lock)
            {
                foreach (var receiver in _receivers.Values)
                {
                    receiver.onDataProcessed -= OnDataProcessed;
                    receiver.Dispose();
                }
                _receivers.Clear();
            }
        }

        public override void Dispose()
        {
            ClearAllReceivers();
        }

        private void OnDataProcessed(object sender, DataTransportResult<SkeletalInputFrame> frame)
        {
            var currentWorld = world;
            // Frames arriving before a world is set are dropped.
            if (currentWorld == null || frame.data == null) return;

            liveStatistics?.ReportReceivedPacket(1);
            if (frame.data.isDefinition)
                SyncLiveInputStaticFrame(currentWorld, frame.data);
            // A frame without joints (a "/Golem/state" packet) is not motion.
            else if (frame.data.jointIds != null)
                SyncLiveInputDynamicFrame(currentWorld, frame.data);
        }

        public override void SyncLiveInputStaticFrame(WorldBase worldBase, BaseLiveInputFrame frame)
        {
            var buffer = GetBuffer(worldBase, frame);
            if (buffer == null) return;

            buffer.SetDefinitionFrame((SkeletalInputFrame)frame);
            liveStatistics?.ReportDefinitionFrame(PLUGIN_ID, buffer.deviceID, frame.TimeStamp);
        }

        public override void SyncLiveInputDynamicFrame(WorldBase worldBase, BaseLiveInputFrame frame)
        {
            var buffer = GetBuffer(worldBase, frame);
            if (buffer == null) return;

            var skeletalFrame = (SkeletalInputFrame)frame;
            buffer.SetDeserializedFrameExchange(ref skeletalFrame);
            if (buffer.hasRewindTriggered)
                liveStatistics?.ReportTimestampRewind(PLUGIN_ID, buffer.deviceID, buffer.lastRewindTimestamp);

            ((Entities.Persistence.World)worldBase).SyncBufferedLiveInputKey(buffer.deviceID, buffer);
        }

        private SonyGolemFrameBuffer GetBuffer(WorldBase worldBase, BaseLiveInputFrame frame)
        {
            var buffer = (worldBase as Entities.Persistence.World)?.RegisterHubFrameBuffer<SonyGolemFrameBuffer>(PLUGIN_ID, frame.UserProductID);
            if (buffer == null)
                liveStatistics?.ReportEmpty(PLUGIN_ID, frame.TimeStamp);
            return buffer;
        }
    }
}
