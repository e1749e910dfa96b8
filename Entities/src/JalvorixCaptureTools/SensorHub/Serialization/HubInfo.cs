using System;
using System.Runtime.InteropServices;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// SENSORWEARAPP_HUB_INFO response
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HubInfo
    {
        /// <summary>
        /// Standard MSPPXC header
        /// </summary>
        public UInt32 header;
        /// <summary>
        /// Pack = 1 with these fixed array sizes makes the struct 104 bytes with no padding;
        /// moving, resizing or retyping any field shifts every later offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public UInt32[] id_unique;
        public UInt32 fw_version;
        public UInt32 bt_version;
        public UInt32 usb_api_version;
        public UInt32 wifi_api_version;
        public UInt32 bt_api_version;
        /// <summary>
        /// Twelve raw bytes, not a string; the marshaller needs exactly this many.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] serial_number;
        public float latitude;
        public float longitude;
        public float earth_mag_field_x;
        public float earth_mag_field_z;
        public float gravity;
        public UInt32 prod_assy;
        public UInt32 prod_board_id;
        public UInt32 prod_date;
        public UInt32 prod_epoch;
        public UInt32 build_epoch;
        public UInt32 features;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public UInt32[] reserved;
    }
}
