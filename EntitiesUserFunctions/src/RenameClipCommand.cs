/*
 * Renames an animation clip and back, taking the current name at construction as the undo name.
 * Both values arrays and the shared name property path are fixed in the constructor, so Redo
 * simply repeats Do. Do and Undo return false when the clip reference is null.
 */
using Entities;
using Entities.Animation;
using Entities.Connection;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands {
	public class RenameClipCommand : ICommand {
		private readonly AnimationClip clip;
		private readonly string oldName;
		private string newName;

		public RenameClipCommand(AnimationClip clip, string newName) {
			this.clip = clip;
			this.newName = newName;
			this.oldName = clip.name;
			this.doPath = this.undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "name");
			this.undoValues = new object[] { oldName };
			this.doValues = new object[] { newName };
		}

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; private set; }
		public object[] undoValues { get; }

		public bool Do() {
			if (clip != null) {
				clip.Rename(newName);
				return true;
			}
			return false;
		}

		public bool Redo() => Do();

		public bool Undo() {
			if (clip != null) {
				clip.Rename(oldName);
				return true;
			}
			return false;
		}
	}
}
