// Stands in for the device library's ISmartsuitProDevice: a suit hub, with its boost mode, its
// sensor filter reset and the gloves plugged into it.
using System;
using System.Threading.Tasks;
using EntityTypes;

namespace DeviceLibrary.Interfaces
{
    public interface ISmartsuitProDevice : IDevice, ISmartsuitProInputDevice
    {
        event EventHandler<bool> onBoostModeChanged;
        event EventHandler<IntegratedSmartgloveSetArgs> onIntegratedSmartgloveSet;

        bool SupportsBoostMode { get; }
        bool IsBoostModeEnabled { get; }
        /// <summary>
        /// Null while no glove is plugged in on that side.
        /// </summary>
        IIntegratedSmartgloveDevice ConnectedGloveLeft { get; }
        IIntegratedSmartgloveDevice ConnectedGloveRight { get; }

        Task SetBoostModeEnabled(bool enabled);
        Task KalmanReset();
    }

    /// <summary>
    /// A glove plugged into (Device set) or out of (Device null) one side of a suit.
    /// </summary>
    public class IntegratedSmartgloveSetArgs : EventArgs
    {
        public IIntegratedSmartgloveDevice Device { get; }
        public bool IsRight { get; }

        public IntegratedSmartgloveSetArgs(IIntegratedSmartgloveDevice device, bool isRight)
        {
            Device = device;
            IsRight = isRight;
        }
    }
}
