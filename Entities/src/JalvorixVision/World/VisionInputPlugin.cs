/*
 * Input-device plugin that reports a fixed plugin ID and routes skeletal input frames to the
 * world. Frames with isDefinition set go to the static-frame sync, and all others go to the
 * dynamic-frame sync, both against the plugin's world.
 */
using Entities.Connection.DataTransport;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using EntityTypes.LiveInputFrames;
using Serilog;

namespace Entities.JalvorixVision.World
{
    public class VisionInputPlugin : InputDevicePlugin
    {
        public const int PLUGIN_ID = -118999881;

        public override int pluginID => PLUGIN_ID;

        public VisionInputPlugin(ILogger logger)
        {
        }

        public override void Dispose()
        {

        }

        private void OnDataProcessed(object sender, DataTransportResult<SkeletalInputFrame> frame)
        {
            // Frames arriving before a world is set are dropped.
            if (world == null) return;

            if (frame.data.isDefinition)
            {
                SyncLiveInputStaticFrame(world, frame.data);
            }
            else
            {
                SyncLiveInputDynamicFrame(world, frame.data);
            }
        }

        public override void SyncLiveInputDynamicFrame(WorldBase worldBase, BaseLiveInputFrame frame)
        {
            
        }

        public override void SyncLiveInputStaticFrame(WorldBase worldBase, BaseLiveInputFrame frame)
        {
            
        }
    }
}
