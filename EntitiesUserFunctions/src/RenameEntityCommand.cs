/*
 * Renames an entity and back, taking the old name at construction. Unlike the clip rename
 * commands, doValues is filled only when Do succeeds and stays null until then. Redo repeats the
 * rename without touching it. Both directions use the same entityRename path under the entity's
 * TotalPath.
 */
using Entities;
using Entities.Animation;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands {
	public class RenameEntityCommand : ICommand {
		private readonly Entity entity;
		private readonly string oldName;
		private string newName;

		public RenameEntityCommand(Entity entity, string newName) {
			this.entity = entity;
			this.newName = newName;
			this.oldName = entity.name;
			this.doPath = this.undoPath = SerializedPropertyChange.BuildPath(entity.TotalPath, "entityRename");
			this.undoValues = new object[] { oldName };
		}

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; private set; }
		public object[] undoValues { get; }

		public bool Do() {
			if (entity != null) {
				entity.Rename(newName);
				this.doValues = new object[] { newName };
				return true;
			}

			return false;
		}

		public bool Redo() {
			if (entity != null) {
				entity.Rename(newName);
				return true;
			}
			return false;
		}

		public bool Undo() {
			if (entity != null) {
				entity.Rename(oldName);
				return true;
			}
			return false;
		}
	}
}
