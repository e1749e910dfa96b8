/*
 * Plain value types that carry settings and results for firmware updates and Wi-Fi connection
 * between the device layer and its callers. The result structs have internal setters, so only code
 * in this assembly fills them in; callers outside it can only read them. The two readonly structs
 * set every field once in their constructors.
 */
using System.Runtime.CompilerServices;
using CliWrap;
using CliWrap.Buffered;
using DeviceLibrary;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using EntityTypes;
using Polly;
using Polly.Timeout;
using Serilog;

namespace StudioRuntimes.JalvorixDevices
{
	public struct UpdateFirmwareResult
	{
		public bool HubFirmwareUpdated { get; internal set; }
		public bool SensorFirmwareUpdated { get; internal set; }
	}

	public struct WifiConnectResult
	{
		public bool ConnectedToNetwork { get; internal set; }
		public bool ConnectedToComputer { get; internal set; }
		public NetworkConfiguration? AppliedConfig { get; internal set; }
	}

	public readonly struct AutoWifiConnectInput
	{
		public string SSID { get; }
		public string Password { get; }
		public int ReceiverPort { get; }

		public AutoWifiConnectInput(string ssid, string password, int receiverPort)
		{
			SSID = ssid;
			Password = password;
			ReceiverPort = receiverPort;
		}
	}

	public readonly struct AutoWifiConnectStatus
	{
		public DeviceWifiConnectionStatus Status { get; }
		public string CustomStatusText { get; }

		/// <summary>
		/// The status text is optional and stays null when only the status value is given.
		/// </summary>
		public AutoWifiConnectStatus(DeviceWifiConnectionStatus status, string customStatusText = null)
		{
			Status = status;
			CustomStatusText = customStatusText;
		}
	}
}
