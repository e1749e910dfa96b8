/*
 * Plain holder of settings with no logic of its own: target and animatable components, an optional
 * timestamp curve, a key preallocation count and a resize step (both default to PRE_ALLOC_KEYS,
 * 6000), a sampling rate defaulting to 100, and live and recording actions.
 */
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;

namespace Entities.Animation.Actions.LiveFrameCache
{
	public class AddCurveToActionOptions
	{
		public const int PRE_ALLOC_KEYS = 6000;

		public AnimatableComponent animatableComponent { get; set; }

		public FloatCurve timestampCurve { get; set; } = null;

		public int numberOfAllocKeys { get; set; } = PRE_ALLOC_KEYS;

		public int resizeAlignment { get; set; } = PRE_ALLOC_KEYS;

		public double samplingRate { get; set; } = 100; //Hz, optional

		/// <summary>
		/// Set to null if no live action is recorded.
		/// </summary>
		public BaseLiveAction liveAction { get; set; }

		public TimeAction recordingAction { get; set; }

		public EntityComponent component { get; set; }
	}
}
