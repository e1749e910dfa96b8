using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;

namespace Entities.Connection
{
	public static class NetworkHelper
	{
		/// <summary>
		/// Host byte used for the guessed gateway, for example 192.168.1.1.
		/// </summary>
		public const int DEFAULT_GATEWAY_HOST_VALUE = 1;
		
		public const int DEFAULT_PING_TIMEOUT = 1000;
		
		public const int AVAILABLE_IP_HOST_VALUE_MIN = 101;
		/// <summary>
		/// random.Next excludes its upper bound, so the default picks lie in 101 to 254.
		/// </summary>
		public const int AVAILABLE_IP_HOST_VALUE_MAX = 255;
		/// <summary>
		/// Used when every ping attempt gets a reply.
		/// </summary>
		public const int AVAILABLE_IP_HOST_VALUE_FALLBACK = 128;
		
		public const int DEFAULT_AVAILABLE_IP_ADDRESS_ATTEMPTS = 10;
		
		public static int GetMinPortValue()
		{
			return 0;
		}

		public static int GetMaxPortValue()
		{
			// 65535, the largest TCP or UDP port number.
			return 0xFFFF;
		}

		public static bool IsPortInValidRange(int value)
		{
			return value >= GetMinPortValue() && value <= GetMaxPortValue();
		}

		/// <summary>
		/// Convert an IP object to a 32 bit int.
		/// </summary>
		/// <param name="ipAddress">IP address to convert.</param>
		/// <returns>32 bit int version of the address.</returns>
		public static int ConvertToInt(this IPAddress ipAddress)
		{
			// Assumes a four-byte IPv4 address. Indexing a 16-byte IPv6 array would use only its
			// first four bytes.
			var i = ipAddress.GetAddressBytes();
			
			return (i[0] << 24) | (i[1] << 16) | (i[2] << 8) | i[3];
		}
		
		/// <summary>
		/// Check if this address exists in the same subnet as another address. e.g. 192.168.1.100 and 192.168.1.101 are on the same subnet
		/// </summary>
		/// <param name="ipAddress">IP address to check.</param>
		/// <param name="otherIpAddress">IP address to compare with.</param>
		/// <returns>True if in subnet, false otherwise.</returns>
		public static bool SameSubnetAs(this IPAddress ipAddress, IPAddress otherIpAddress)
		{
			// Addresses of different families are never treated as being on the same subnet.
			if (ipAddress.AddressFamily != otherIpAddress.AddressFamily)
				return false;
			
			var a = ipAddress.GetAddressBytes();
			var b = otherIpAddress.GetAddressBytes();

			// Only the first three bytes are compared, which is a fixed /24 assumption regardless
			// of the real mask.
			return a[0] == b[0] && a[1] == b[1] && a[2] == b[2];
		}
		
		/// <summary>
		/// Get the host part value of an IP address. fro example: 192.168.1.100 would return 100
		/// </summary>
		/// <param name="ipAddress">IP address to get host value of</param>
		/// <returns></returns>
		public static int GetHostValue(this IPAddress ipAddress)
		{
			// Returns the fourth byte, for example 100 for 192.168.1.100.
			return ipAddress.GetAddressBytes()[3];
		}
		
		public static IPAddress GetIPAddressWithHostValue(this IPAddress ipAddress, int hostValue)
		{
			// GetAddressBytes returns a new array, so writing to it leaves the input address
			// unchanged.
			var bytes = ipAddress.GetAddressBytes();
			// Values outside 0 to 255 are truncated by the byte cast, so 257 becomes 1.
			bytes[3] = (byte)hostValue;
			return new IPAddress(bytes);
		}
		
		public static IPAddress GetFallbackHostValueOnSubnet(this IPAddress ipAddress)
		{
			return ipAddress.GetIPAddressWithHostValue(AVAILABLE_IP_HOST_VALUE_FALLBACK);
		}
		
		public static IPAddress GetDefaultGatewayIPAddress(this IPAddress ipAddress)
		{
			return ipAddress.GetIPAddressWithHostValue(DEFAULT_GATEWAY_HOST_VALUE);
		}
		
		/// <summary>
		/// Selects a random IP address from the subnet set by this IP.
		/// e.g. 192.168.1.1 with a default range of 101-255 will return a number 101-255 at random. Recommend using the default range of 101-255, as most routers assign devices from 100+ and can cause collisions.
		/// </summary>
		/// <param name="ipAddress">The current local IP address.</param>
		/// <param name="attempts">How many times to attempt pinging the selected address to ensure it is not in use (Times out after 1 second to reduce processing time between attempts. Modify timeout value if this causes problems). If all attempts fail it will return the fallback value of 128 on the subnet. This value is chosen due to it being above 101, as some routers assign from 100+, and it just makes it unlikely to collide.</param>
		/// <returns></returns>
		public static async Task<IPAddress> GetRandomAvailableIPAddressOnSubnet(this IPAddress ipAddress, int attempts = DEFAULT_AVAILABLE_IP_ADDRESS_ATTEMPTS, int pingTimeout = DEFAULT_PING_TIMEOUT, int minHostValue = AVAILABLE_IP_HOST_VALUE_MIN, int maxHostValue = AVAILABLE_IP_HOST_VALUE_MAX)
		{
			// A single Ping instance is reused for the attempts one after another, and each
			// attempt awaits before the next starts.
			var pingSender = new Ping();
			
			var random = new Random();
			
			for (var i = 0; i < attempts; i++)
			{
				// Picks are independent, so the same address can be tried more than once.
				var deviceIp = ipAddress.GetIPAddressWithHostValue(random.Next(minHostValue, maxHostValue));

				try
				{
					var reply = await pingSender.SendPingAsync(deviceIp, pingTimeout);

					// If no reply, we can assume that this IP address is not in use.
					if (reply.Status != IPStatus.Success)
						return deviceIp;
				}
				catch (Exception)
				{
					// A ping that throws also counts the address as free.
					return deviceIp;
				}
			}
			
			// return the fallback value after the max amount of attempts to ping has been reached
			return ipAddress.GetIPAddressWithHostValue(AVAILABLE_IP_HOST_VALUE_FALLBACK);
		}
		
		public static IPAddress GetLocalIPv4(NetworkInterfaceType type)
		{
			// Returns null when no interface of that type is up with an IPv4 address.
			return NetworkInterface.GetAllNetworkInterfaces()
			                       .Where(x => x.NetworkInterfaceType == type && x.OperationalStatus == OperationalStatus.Up)
			                       .SelectMany(x => x.GetIPProperties().UnicastAddresses)
			                       .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault()?.Address;
		}

		public static IEnumerable<IPAddress> GetAllLocalIPv4()
		{
			return GetAllValidNetworkInterfaces().SelectMany(x => GetAllNetworkInterfaceLocalIPv4(x));
		}

		public static IEnumerable<IPAddress> GetDefaultGateways()
		{
			// Loopback and interfaces that are down are excluded. Only IPv4 gateways are kept.
			return GetAllValidNetworkInterfaces()
			       .SelectMany(n => n.GetIPProperties()?.GatewayAddresses)
			       .Select(g => g?.Address)
			       .Where(a => a != null && a.AddressFamily == AddressFamily.InterNetwork);
		}

		public static IPAddress GetDefaultGateway()
		{
			// Null when there is no gateway. Which one comes first depends on interface order.
			return GetDefaultGateways().FirstOrDefault();
		}

		public static IEnumerable<NetworkInterface> GetAllValidNetworkInterfaces()
		{
			return NetworkInterface.GetAllNetworkInterfaces()
			                       .Where(n => n.OperationalStatus == OperationalStatus.Up)
			                       .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
		}

		public static IEnumerable<IPAddress> GetAllNetworkInterfaceLocalIPv4(this NetworkInterface ni)
		{
			return ni.GetIPProperties().UnicastAddresses
							 .Where(a => a != null && a.Address.AddressFamily == AddressFamily.InterNetwork)
							 .Select(x => x.Address);
		}
		
		public static IPAddress GetFirstLocalIPv4(this NetworkInterface ni)
		{
			return GetAllNetworkInterfaceLocalIPv4(ni).FirstOrDefault();
		}

		public static bool IsVirtualNetworkInterface(this NetworkInterface networkInterface)
		{
			return KnownVirtualName(networkInterface) || KnownVirtualMACPrefix(networkInterface);
		}
		
		public static bool KnownVirtualName(string name)
		{
			// Matching is a case-insensitive substring test on the interface name.
			var lowerName = name.ToLower();
			return lowerName.Contains("virtual") || 
			       lowerName.Contains("vmware") || 
			       lowerName.Contains("vpn") || 
			       lowerName.Contains("parallels");
		}
		
		public static bool KnownVirtualName(this NetworkInterface networkInterface)
		{
			return KnownVirtualName(networkInterface.Name);
		}
		
		public static bool KnownVirtualMACPrefix(string mac)
		{
			// The prefix is the first six hex characters of an unseparated MAC string, as produced
			// by PhysicalAddress.ToString.
			if (mac.Length < 6)
			{
				return false;
			}
			var foundPrefix = mac.Substring(0, 6);
			var knownVirtualPrefixes = new HashSet<string>()
			{
			    "000569", // VMware
			    "000C29", // VMware
			    "005056", // VMware
			    "001C42", // Parallels
			    "0003FF", // Microsoft Hyper-V, Virtual Server, Virtual PC
			    "000F4B", // Virtual Iron 4
			    "00163E", // Red Hat Xen
			    "080027", // VirtualBox
			    "001307", // Sun Virtual Machine(Beijing)
			    "0013BE", // Sun Virtual Machine(Sydney)
			    "0021F6", // Virtual Machine / Sun Virtual Machine(Santa Ana)
			    "00240B", // Virtual Machine / Sun Virtual Machine(Santa Ana)
			    "00A0B1", // Virtual Machine / Sun Virtual Machine(Santa Ana)
			    "00E0C8", // Microsoft Hyper-V, Virtual Server, Virtual PC
			    "545200", // QEMU Virtual NIC
			    "18922C", // Virtual Instruments
			    "3CF392", // Virtual Instruments
			    "0A0027", // VirtualBox
			};
			return knownVirtualPrefixes.Contains(foundPrefix);
		}
		
		public static bool KnownVirtualMACPrefix(this NetworkInterface networkInterface)
		{
			return KnownVirtualMACPrefix(networkInterface.GetPhysicalAddress().ToString());
		}
		
		public static string GetMostReliableMAC(Action<object> logger = null)
		{
			string ethernetMac = null;
			string wifiMac = null;
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            
			foreach (NetworkInterface n in nics)
			{
				string macAddress = n.GetPhysicalAddress().ToString();
				// Interfaces with no MAC or one shorter than 12 hex characters are skipped.
				if (string.IsNullOrWhiteSpace(macAddress) || macAddress.Length < 12)
				{
					continue;
				}

				var type = n.NetworkInterfaceType;
				
				// Virtual interfaces are dropped before the type checks, so they never become the
				// chosen MAC.
				if (n.IsVirtualNetworkInterface())
				{
					logger?.Invoke($"{n.Name}: Type: {n.NetworkInterfaceType} MAC: {n.GetPhysicalAddress()} <----- VIRTUAL (IGNORE)");
					continue;
				}
				
				// The first physical Ethernet-type interface wins. Later ones are only logged.
				if (ethernetMac == null && 
				    (type == NetworkInterfaceType.Ethernet ||
				     type == NetworkInterfaceType.GigabitEthernet ||
				     type == NetworkInterfaceType.Ethernet3Megabit ||
				     type == NetworkInterfaceType.FastEthernetFx ||
				     type == NetworkInterfaceType.FastEthernetT))
				{
					logger?.Invoke($"{n.Name}: Type: {n.NetworkInterfaceType} MAC: {n.GetPhysicalAddress()} <----- THIS ETHERNET");
					ethernetMac = macAddress;
					continue;
				}
				
				if (wifiMac == null && type == NetworkInterfaceType.Wireless80211)
				{
					logger?.Invoke($"{n.Name}: Type: {n.NetworkInterfaceType} MAC: {n.GetPhysicalAddress()} <----- THIS WIFI");
					wifiMac = macAddress;
					continue;
				}
				logger?.Invoke($"{n.Name}: Type: {n.NetworkInterfaceType} MAC: {n.GetPhysicalAddress()}");
			}

			// Ethernet is preferred over Wi-Fi. Null when neither is found.
			return ethernetMac ?? wifiMac ?? null;
		}
	}
}
