/*
 * Removes the entry at a given index from an exposed event list container and can put it back. Do
 * captures the entry's value before removing it, and Undo reinserts that value at the same index
 * under the "#InsertAt" path.
 */
using Entities;
using Entities.ExposedDetails.DetailContainers;

namespace EntitiesUserFunctions.Commands.ExposedDetailCommands
{
	public class RemoveFromExposedEventListContainerCommand : ICommand
	{
		private readonly ExposedEventListContainer exposedEventListContainer;
		private readonly int value;
		private object removedObject;

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; protected set; }

		public RemoveFromExposedEventListContainerCommand(ExposedEventListContainer exposedEventListContainer, int value)
		{
			this.exposedEventListContainer = exposedEventListContainer;
			this.value = value;
			doPath = exposedEventListContainer.GetUniquePropertyTargetPath() + "#RemoveAt";
			undoPath = exposedEventListContainer.GetUniquePropertyTargetPath() + "#InsertAt";
			doValues = new object[] { this.value };
		}

		public bool Do()
		{
			// Must run before RemoveInstanceAt, because afterwards the index points to a different
			// entry or to none; Redo repeats this capture.
			removedObject = exposedEventListContainer.nestedDetails[value].GetValue();
			undoValues = new object[] { value, removedObject };
			exposedEventListContainer.RemoveInstanceAt(value);
			return true;
		}

		public bool Redo()
		{
			return Do();
		}

		public bool Undo()
		{
			exposedEventListContainer.InsertInstanceAt(value, removedObject);
			return true;
		}
	}
}
