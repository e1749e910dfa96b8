/*
 * Buffers Smartsuit Pro sensor hub frames for live input and applies each frame to an entity tree
 * through one reused SmartsuitProFrameToWorldUpdater. The root entity is named from the latest
 * frame's product ID, and each update syncs the suit component and its sensor children.
 */
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Entities.Components.LiveInput;
using Entities.JalvorixCaptureTools.InputFrameBuffers;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
	public class SmartsuitProFrameBuffer : TypedLiveInputFrameBuffer<SensorHubFrame>
	{
		/// <summary>
		/// 0.01 seconds, this product's default frame time.
		/// </summary>
		public static readonly TimeLong DEFAULT_SENSORHUBPRODUCT_FRAMETIME = new TimeLong(0.01);
		protected override TimeLong defaultProductFrameTime => DEFAULT_SENSORHUBPRODUCT_FRAMETIME;
		SmartsuitProFrameToWorldUpdater smartsuitProFrameToWorld = new SmartsuitProFrameToWorldUpdater();

		public SmartsuitProFrameBuffer(string deviceID, bool ensureTimestampContinuity = true)
		   : base(-1663953704, deviceID, ensureTimestampContinuity)
		{ }

		/// <summary>
		/// Chains to the main constructor with a null device ID and timestamp continuity enabled.
		/// </summary>
		public SmartsuitProFrameBuffer()
			: this(null)
		{ }

		public override Entity CreateLiveInputRoot()
		{
			// Requires at least one frame in the history. The result is "Smartsuit Pro (" followed
			// by the product ID and ")".
			string suitName = SmartsuitProFrameToWorldUpdater.ConvertSuitIDToSuitName(GetLatestHistoryFrame().UserProductID);
			return Pipeline.EntityFactory.CreateAnimatableEntityWithTransform(suitName);
		}

		protected override bool OnUpdateLiveInputComponentAndFrame(Entity rootEntity, BaseLiveInputFrame baseFrame)
		{
			var frame = baseFrame as SensorHubFrame;
			// Reports success only when the updater returns a suit component.
			return smartsuitProFrameToWorld.UpdateFrameToWorld(rootEntity, frame, null) != null;
		}
	}
}
