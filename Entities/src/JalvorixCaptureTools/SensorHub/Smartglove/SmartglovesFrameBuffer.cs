/*
 * Buffers smartglove SensorHubFrames on top of the generic typed live-input buffer. Root creation
 * and per-frame world updates are handed to a single SmartgloveFrameToWorldUpdater that lives as
 * long as the buffer.
 */
using Entities.Abstractions.Helper;
using Entities.Components.LiveInput;
using Entities.Pipeline;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Serilog;

namespace Entities.JalvorixCaptureTools.SensorHub.Smartglove
{
	public class SmartglovesFrameBuffer : TypedLiveInputFrameBuffer<SensorHubFrame>
	{
		protected override TimeLong defaultProductFrameTime => DEFAULT_SENSORHUBPRODUCT_FRAMETIME;
		private SmartgloveFrameToWorldUpdater smartgloveFrameToWorldUpdater = new SmartgloveFrameToWorldUpdater();

		public SmartglovesFrameBuffer(string deviceID, bool ensureTimestampContinuity = true) : base(1832731038, deviceID, ensureTimestampContinuity)
		{
		}

		/// <summary>
		/// Passes a null device ID with timestamp continuity enabled.
		/// </summary>
		public SmartglovesFrameBuffer() : this(null, true)
		{
		}

		public override Entity CreateLiveInputRoot()
		{
			// The root's name and side come from the most recent buffered frame.
			return smartgloveFrameToWorldUpdater.CreateLiveInputRoot(this.GetLatestLiveFrameTyped());
		}

		protected override bool OnUpdateLiveInputComponentAndFrame(Entity rootEntity, BaseLiveInputFrame baseFrame)
		{
			var smartgloveFrame = baseFrame as SensorHubFrame;
			// No definition frame is passed. The update counts as successful when the updater
			// returns a component.
			var rootComponent = smartgloveFrameToWorldUpdater.UpdateFrameToWorld(rootEntity, smartgloveFrame, null);
			return rootComponent != null;
		}

		/// <summary>
		/// Default frame time of 0.01, used through defaultProductFrameTime.
		/// </summary>
		public static readonly TimeLong DEFAULT_SENSORHUBPRODUCT_FRAMETIME = new TimeLong(0.01);
	}
}
