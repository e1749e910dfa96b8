/*
 * Test helpers on the IPv4 loopback address. They find an unused port and send one UDP datagram.
 * They also build a suit hub packet through SmartsuitProLegacyFrameSerialization, with one
 * identity-rotation sensor per address in SmartsuitMCUSensorTypeHelper.SensorByteAddrList.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Program.Tests
{
    /// <summary>Free ports on 127.0.0.1, and the datagrams the tests send there.</summary>
    internal static class Loopback
    {
        public static int FreePort(SocketType type = SocketType.Dgram)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp);
            // Port 0 makes the operating system choose an unused port; the socket closes when the
            // method returns, which leaves the port free for the caller to bind.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        public static void SendUdp(int port, byte[] data)
        {
            // A new client per call sends one datagram and is disposed right after.
            using var client = new UdpClient(AddressFamily.InterNetwork);
            client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        /// <summary>A suit hub packet as the hub sends it: every sensor at rest.</summary>
        public static byte[] SuitPacket(string deviceId, double seconds) =>
            SmartsuitProLegacyFrameSerialization.Convert(new SensorHubFrame
            {
                UserProductID = deviceId,
                TimeStamp = new TimeLong(seconds),
                sensors = SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Select(a => new SensorHubFrameMCU { addr = a, quaternion = Quaternion.Identity }).ToArray()
            });
    }
}
