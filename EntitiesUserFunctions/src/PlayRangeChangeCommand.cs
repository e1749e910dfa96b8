/*
 * Sets an animation clip's play range to a fixed value and restores the earlier one. Do snapshots
 * the current range into undoValues before copying the new range in. Redo runs Do again, so each
 * redo takes a fresh snapshot. Every step raises a change request on the clip.
 */
using Entities;
using Entities.Animation;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes;

namespace EntitiesUserFunctions.Commands {
	public class PlayRangeChangeCommand : ICommand {
		private readonly TimeRangeLong range;
		private AnimationClip clip;

		public PlayRangeChangeCommand(World world, AnimationClip clip, TimeRangeLong newRange) {
			this.clip = clip;
			this.range = newRange;
			this.doPath = this.undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "playRange");
		}

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; set; }
		public object[] undoValues { get; set; }

		public bool Do() {
			this.undoValues = new object[] { new TimeRangeLong(clip.playRange) };
			this.clip.playRange.CopyFrom(this.range);
			this.doValues = new object[] { clip.playRange };
			clip.RaiseChangeRequested();
			return true;
		}

		public bool Redo() {
			return Do();
		}

		public bool Undo() {
			// Undo assigns the snapshot object itself as the play range instead of copying its
			// values into the existing one.
			clip.playRange = (TimeRangeLong)this.undoValues[0];
			clip.RaiseChangeRequested();
			return true;
		}
	}
}
