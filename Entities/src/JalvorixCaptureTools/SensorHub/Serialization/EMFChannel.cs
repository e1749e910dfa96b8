using System;
using System.Runtime.InteropServices;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// EMF channel response: the header, the channel and 24 reserved words.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EMFChannel
    {
        /// <summary>
        /// Standard MSPPXC header
        /// </summary>
        public UInt32 header;
        public UInt32 channel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public UInt32[] reserved;
    }
}
