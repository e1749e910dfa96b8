/*
 * Wraps appending a value to an exposed event list container as an undoable command. The
 * constructor fixes the "#Add" and "#RemoveAt" target paths and the do payload. Do records where
 * the item lands before adding it, and Undo removes at that recorded position.
 */
using Entities;
using Entities.ExposedDetails.DetailContainers;

namespace EntitiesUserFunctions.Commands.ExposedDetailCommands {
    public class AddToExposedEventListContainerCommand : ICommand {
        private readonly ExposedEventListContainer exposedEventListContainer;
        private readonly object value;
        /// <summary>
        /// Set by each Do call, so Redo refreshes it; Undo depends on Do having run first.
        /// </summary>
        private int index;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; protected set; }

        public AddToExposedEventListContainerCommand(ExposedEventListContainer exposedEventListContainer,
                                                     object value) {
            this.exposedEventListContainer = exposedEventListContainer;
            this.value = value;
            doPath = exposedEventListContainer.GetUniquePropertyTargetPath() + "#Add";
            undoPath = exposedEventListContainer.GetUniquePropertyTargetPath() + "#RemoveAt";
            doValues = new object[] {this.value};
        }

        public bool Do() {
            // Count is read before adding: with three items it is 3, and undoValues becomes {3}.
            index = exposedEventListContainer.nestedDetails.Count;
            undoValues = new object[] {index};
            exposedEventListContainer.AddInstance(value);
            return true;
        }

        public bool Redo() {
            return Do();
        }

        public bool Undo() {
            exposedEventListContainer.RemoveInstanceAt(index);
            return true;
        }
    }
}
