/*
 * Moves an entry inside an exposed event list container between two positions, and both directions
 * use the same "#Move" path. The do and undo payloads are fixed at construction as swapped index
 * pairs, so nothing is read from the container.
 */
using Entities;
using Entities.ExposedDetails.DetailContainers;

namespace EntitiesUserFunctions.Commands.ExposedDetailCommands
{
	public class MoveInExposedEventListContainerCommand : ICommand
	{
		private readonly ExposedEventListContainer exposedEventListContainer;
		private readonly int fromValue;
		private readonly int toValue;

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; protected set;}

		public MoveInExposedEventListContainerCommand(ExposedEventListContainer exposedEventListContainer,
													  int fromValue, int toValue)
		{
			this.exposedEventListContainer = exposedEventListContainer;
			this.fromValue = fromValue;
			this.toValue = toValue;
			doPath = undoPath = exposedEventListContainer.GetUniquePropertyTargetPath() + "#Move";
			doValues = new object[] { this.fromValue, this.toValue };
			undoValues = new object[] { this.toValue, this.fromValue };
		}

		public bool Do()
		{
			exposedEventListContainer.Move(fromValue, toValue);
			return true;
		}

		public bool Redo()
		{
			return Do();
		}

		public bool Undo()
		{
			// Reverses the move by swapping the arguments: Move(1, 4) is undone by Move(4, 1).
			exposedEventListContainer.Move(toValue, fromValue);
			return true;
		}
	}
}
