/*
 * Runtime wrapper for a smartglove that adds only a left/right flag on top of the shared base
 * device.
 */
using DeviceLibrary;
using DeviceLibrary.Interfaces;
using EntityTypes;
using Serilog;

namespace StudioRuntimes.JalvorixDevices
{
	internal class JalvorixSmartgloveDevice : JalvorixDevice, ISmartgloveInputDevice
	{
		/// <summary>
		/// True only for the right-glove input type; every other input type, the left glove
		/// included, reads as false.
		/// </summary>
		public bool IsRight => InputDevice == InputDevices.SmartgloveRight;

		internal JalvorixSmartgloveDevice(ILogger logger, ISmartgloveDevice device, string firmwareFolderPath, string logFilePath) : base(logger, device, firmwareFolderPath, logFilePath) { }
	}
}
