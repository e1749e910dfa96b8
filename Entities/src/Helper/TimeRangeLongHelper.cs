/*
 * Builds TimeRangeLong values: a clip player's range spans its start and end times, while an
 * animator controller's range runs from zero to its duration.
 */
using Entities.Animation.ClipPlayer;
using Entities.Animator;

namespace Entities.Helper
{
	public static class TimeRangeLongHelper
	{
		public static TimeRangeLong GetTimeRangeLong(this IClipPlayer clip) => new TimeRangeLong(new EntityTypes.TimeLong(clip.GetStartTime()), new EntityTypes.TimeLong(clip.GetEndTime()));
		public static TimeRangeLong GetTimeRangeLong(this WorldAnimatorController controller) => new TimeRangeLong(new EntityTypes.TimeLong(0), new EntityTypes.TimeLong(controller.duration));
	}
}
