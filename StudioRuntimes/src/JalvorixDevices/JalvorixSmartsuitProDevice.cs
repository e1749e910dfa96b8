/*
 * Wraps a suit device and keeps its integrated left and right gloves in sync as child devices. The
 * constructor subscribes to the suit's glove-set event and then syncs both current gloves, so
 * gloves attached before construction are picked up too. Each glove change either adds a new glove
 * wrapper whose parent is this suit or removes the existing child for that side.
 */
using System.Linq;
using DeviceLibrary;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using EntityTypes;
using Serilog;

namespace StudioRuntimes.JalvorixDevices
{
	internal class JalvorixSmartsuitProDevice : JalvorixDevice, ISmartsuitProInputDevice
	{
		public bool IsSmartsuitPro2 => InputDevice == InputDevices.SmartsuitPro2;
		public bool IsGloveReadySuit => InputDevice == InputDevices.SmartsuitGloveReady;

		private readonly object _lock = new object();

		internal JalvorixSmartsuitProDevice(ILogger logger, ISmartsuitProDevice device, string firmwareFolderPath, string logFilePath) : base(logger, device, firmwareFolderPath, logFilePath)
		{
			device.onIntegratedSmartgloveSet += Device_onIntegratedSmartgloveSet;
			// A null glove here goes through the removal path, which does nothing when no child
			// exists for that side.
			OnIntegratedSmartgloveAddedRemoved(device.ConnectedGloveLeft, false);
			OnIntegratedSmartgloveAddedRemoved(device.ConnectedGloveRight, true);
		}

		public override void Dispose()
		{
			base.Dispose();
			// The base is disposed first, then the handler is detached from whichever of the Wi-Fi
			// or USB device is a suit device.
			if (WiFiDevice is ISmartsuitProDevice wd) wd.onIntegratedSmartgloveSet -= Device_onIntegratedSmartgloveSet;
			if (USBDevice is ISmartsuitProDevice ud) ud.onIntegratedSmartgloveSet -= Device_onIntegratedSmartgloveSet;
		}

		private void Device_onIntegratedSmartgloveSet(object sender, IntegratedSmartgloveSetArgs e) =>
			OnIntegratedSmartgloveAddedRemoved(e.Device, e.IsRight);

		private void OnIntegratedSmartgloveAddedRemoved(IIntegratedSmartgloveDevice sgDevice, bool isRight)
		{
			// Glove events and the constructor's initial sync can run on different threads, so all
			// child-list changes are serialized on this lock.
			lock (_lock)
			{
				if (sgDevice == null)
				{
					// SingleOrDefault throws if two children share this glove type; the duplicate
					// check below keeps this method from adding a second one.
					var child = ChildDevices.SingleOrDefault(x => x.InputDevice == (isRight ? InputDevices.SmartgloveRight : InputDevices.SmartgloveLeft));
					if (child != null) ChildDevices.Remove(child);
					return;
				}
				// A glove whose input type is already a child is logged and ignored rather than
				// replacing the existing child.
				if (ChildDevices.Any(x => x.InputDevice == DeviceLibraryHelper.GetInputDevice(sgDevice, true)))
				{
					Logger.Warning("Tried to add a {InputDevice} ({Name}) as a child device to {ThisDevice}, but a child of same InputDevice already exits", DeviceLibraryHelper.GetInputDevice(sgDevice, true), DeviceLibraryHelper.GetInputDeviceDisplayName(sgDevice, false), this);
					return;
				}
				var sgDevice2 = new JalvorixSmartgloveDevice(Logger, sgDevice, FirmwareFolderPath, LogFilePath)
				{
					ParentDevice = this
				};
				ChildDevices.Add(sgDevice2);
			}
		}
	}
}
