using System;
using System.Runtime.InteropServices;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// A glove message relayed by the hub: the header and the 104 bytes of the glove message.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SmartgloveRelayResponse
    {
        /// <summary>
        /// Standard MSPPXC header
        /// </summary>
        public UInt32 header;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)]
        public byte[] smartglove_msg;
    }
}
