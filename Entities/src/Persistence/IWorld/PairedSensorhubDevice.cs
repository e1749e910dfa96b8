/*
 * Pairs a live input component with a live action. IsLive reads the action's receiver state on
 * every access rather than storing it, so a null liveAction makes IsLive throw.
 */
using Entities.Animation.Actions.LiveActions;
using Entities.Components.LiveInput;

namespace Entities.Persistence.IWorld {
	/// <summary>
	/// Device component with live action tracking only real time inputs.
	/// </summary>
	public class PairedSensorhubDevice<SensorHubDeviceType> where SensorHubDeviceType : BaseLiveInputComponent {
		public BaseLiveAction liveAction { get; private set; }
		public SensorHubDeviceType device { get; private set; }

		public PairedSensorhubDevice(BaseLiveAction liveAction, SensorHubDeviceType device) {
			this.liveAction = liveAction;
			this.device     = device;
		}

		public bool IsLive => liveAction.IsDataReceiverLive();
	}
}
