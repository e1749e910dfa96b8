using System;
using System.Net;

namespace Entities.Abstractions.Remote
{
    /// <summary>
    /// A device on the network (such as a phone app) that announces itself and can be paired.
    /// </summary>
    public interface IJalvorixGenericDevice
    {
        IPAddress endpointAddress { get; }

        /// <summary>
        /// Identifies the application running on the device.
        /// </summary>
        string ApplicationType { get; }

        event EventHandler<PairEventArgs> onDevicePaired;
        event EventHandler<PairEventArgs> onDeviceUnpaired;
    }
}
