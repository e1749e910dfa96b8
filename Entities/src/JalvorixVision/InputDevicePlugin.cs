using System;
using Entities.Persistence.IWorld;
using Entities.Persistence.Statistics;
using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixVision
{
    /// <summary>
    /// Base of the plugins that bring a device's frames into the world: a static frame describes
    /// the device's layout, dynamic frames carry its motion.
    /// </summary>
    public abstract class InputDevicePlugin : IDisposable
    {
        public abstract int pluginID { get; }

        /// <summary>
        /// The world frames are synced into; null drops them.
        /// </summary>
        protected Entities.Persistence.World world { get; private set; }

        protected LiveDataStatisticsManager liveStatistics { get; private set; }

        public virtual void SetWorld(Entities.Persistence.World world, LiveDataStatisticsManager liveStatistics = null)
        {
            this.world = world;
            this.liveStatistics = liveStatistics;
        }

        public abstract void SyncLiveInputDynamicFrame(WorldBase worldBase, BaseLiveInputFrame frame);

        public abstract void SyncLiveInputStaticFrame(WorldBase worldBase, BaseLiveInputFrame frame);

        public abstract void Dispose();
    }
}
