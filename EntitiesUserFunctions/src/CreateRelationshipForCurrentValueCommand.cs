using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Components;

namespace EntitiesUserFunctions.Commands
{
	/// <summary>
	/// Holds a component and local path; Do, Redo and Undo change nothing and return false.
	/// </summary>
	public class CreateRelationshipForCurrentValueCommand : ICommand
	{
		private EntityComponent _component;
		private string _localPath;
		private string _fullpath;
		private Entities.Entity _rootentity;

		/// <summary>
		/// Gets the create command path
		/// </summary>
		public string doPath { get; }

		/// <summary>
		/// Gets the destroy command path
		/// </summary>
		public string undoPath { get; }

		/// <summary>
		/// Values for the create constraint command
		/// </summary>
		public object[] doValues { get; }

		// Values for the destroy constraint command
		public object[] undoValues { get; }

		public CreateRelationshipForCurrentValueCommand(EntityComponent component, string localPath)
		{
			_component = component;
			// The component's entity must be set, as its root is read here.
			_rootentity = component.entity.root;
			_localPath = localPath;
		}

		public bool Do()
		{
			
			return false;
		}

		public bool Redo()
		{
			
			return false;
		}

		public bool Undo()
		{
			
			return false;
		}
	}
}
