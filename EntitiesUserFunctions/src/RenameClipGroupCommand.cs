/*
 * Renames a clip group and back, with the same shape as the clip rename. The old name, both values
 * arrays and the shared name path are fixed in the constructor. Redo repeats Do.
 */
using Entities;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Connection;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands {
	public class RenameClipGroupCommand : ICommand {
		private readonly ClipGroup clipGroup;
		private readonly string oldName;
		private string newName;

		public RenameClipGroupCommand(ClipGroup clipGroup, string newName) {
			this.clipGroup = clipGroup;
			this.newName = newName;
			// Read before any rename, so Undo restores the name the group had when the command was
			// built, even if Do runs several times.
			this.oldName = clipGroup.name;
			this.doPath = this.undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clipGroup, "name");
			this.undoValues = new object[] { oldName };
			this.doValues = new object[] { newName };
		}

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; private set; }
		public object[] undoValues { get; }

		public bool Do() {
			if (clipGroup != null) {
				clipGroup.Rename(newName);
				return true;
			}
			return false;
		}

		public bool Redo() => Do();

		public bool Undo() {
			if (clipGroup != null) {
				clipGroup.Rename(oldName);
				return true;
			}
			return false;
		}
	}
}
