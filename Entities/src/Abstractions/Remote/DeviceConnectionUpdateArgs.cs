using System;

namespace Entities.Abstractions.Remote
{
    /// <summary>
    /// Tells which device connected or disconnected.
    /// </summary>
    public class DeviceConnectionUpdateArgs : EventArgs
    {
        public IJalvorixGenericDevice Device { get; }

        public DeviceConnectionUpdateArgs(IJalvorixGenericDevice device)
        {
            Device = device;
        }
    }
}
