/*
 * Event data that reports whether a firmware update is in progress for the device at the given IP
 * address.
 */
using DeviceLibrary;
using DeviceLibrary.Interfaces;
using Serilog;

namespace StudioRuntimes.JalvorixDevices
{
	public class FirmwareUpdateEventArgs : System.EventArgs
	{
		public bool IsUpdating { get; }
		public System.Net.IPAddress DeviceIP { get; }

		public FirmwareUpdateEventArgs(bool isUpdating, System.Net.IPAddress deviceIP)
		{
			IsUpdating = isUpdating;
			DeviceIP = deviceIP;
		}
	}
}
