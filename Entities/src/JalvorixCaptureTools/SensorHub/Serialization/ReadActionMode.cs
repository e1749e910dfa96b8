using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// Response to SENSORWEARAPP_READ_ACTION_MODE (0x60a1)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ReadActionMode
    {
        /// <summary>
        /// Standard MSPPXC header
        /// </summary>
        public UInt32 header;

        /// <summary>
        /// Raw byte from the response, read right after the 4-byte header; no mapping to bool is
        /// done here.
        /// </summary>
        public byte isActionModeEnabled;
    }

}
