using System;
using System.Runtime.InteropServices;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// Network configuration response of the hub: ten words, then SSID and PSK as 32-byte blocks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NetworkConfiguration
    {
        public UInt32 _HEADING;
        public UInt32 _HUB_UNITY_ADDR;
        public UInt32 _DHCP_MODE;
        public UInt32 _CHANNEL_NO;
        public UInt32 _SECURITY_TYPE;
        public UInt32 _SERVER_IP;
        public UInt32 _SERVER_PORT;
        public UInt32 _DEVICE_IP;
        public UInt32 _GATEWAY;
        public UInt32 _RSI_BAND;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] _SSID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] _PSK;
    }
}
