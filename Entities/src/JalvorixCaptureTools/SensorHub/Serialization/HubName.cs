using System;
using System.Runtime.InteropServices;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{

    /// <summary>
    /// SENSORWEARAPP_NAME_READ (0x6037)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HubName
    {
        /// <summary>
        /// Standard MSPPXC header
        /// </summary>
        public UInt32 header;

        /// <summary>
        /// name
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public byte[] name;

        /// <summary>
        /// converts the fixed size bytes to a managed string
        /// </summary>
        public string GetNameAsString()
        {
            // Bytes are collected only up to the first zero, so a name that fills all 100 bytes is
            // decoded whole and anything after a terminator is ignored.
            System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();
            foreach (var item in name)
            {
                if (item == 0)
                    break;// stop at terminator character
                bytes.Add(item);
            }

            // The device name is decoded as UTF-8; an empty list gives an empty string.
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }

    }

}
