using System;
using System.Runtime.InteropServices;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// One 60-byte sensor record of the sensors info response.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WifiSensorInfo
    {
        public byte addr;
        public byte isAnotherSensorConnected;
        public byte behaviour;
        public byte command;
        public UInt32 signature;
        public UInt32 version;
        public UInt32 boot_status;
        public UInt32 boot_version;
        public UInt32 is_Calibrated;
        public UInt32 epoch;
        public UInt32 calibrationID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public UInt32[] id_unique;
        public UInt32 sensor_setup_status;
        public UInt32 build_number;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public UInt32[] reserved;
    }

    /// <summary>
    /// Sensors info response: the header and one record per sensor.
    /// </summary>
    public struct WifiSensorsInfo
    {
        /// <summary>
        /// Standard MSPPXC header
        /// </summary>
        public UInt32 header;
        public WifiSensorInfo[] sensor_info;
    }
}
