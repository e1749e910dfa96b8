using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Components.Animation;
using Entities.Animation.Actions;

namespace EntitiesUserFunctions.Commands
{
	/// <summary>
	/// Creates a constraint of the given type on an action. Redo and undo move the same container
	/// instead of building a new constraint.
	/// </summary>
	public class CreateConstraintCommand : ICommand
	{
		private BaseAction _action;
		private System.Type _type;
		private System.Guid _actionguid;
		private System.Guid _constraintguid;
		private ConstraintContainer _container;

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

		public CreateConstraintCommand(BaseAction action, System.Type type)
		{
			_action = action;
			// The action must not be null, since its guid is read here.
			_actionguid = _action.guid;
			_type = type;
		}

		public bool Do()
		{
			if (!_type.IsSubclassOf(typeof(BaseConstraint)))
			{
				throw new System.Exception("Type must be subclass of BaseConstraint");
			}
			var constraint = System.Activator.CreateInstance(_type) as BaseConstraint;
			_constraintguid = constraint.guid;
			_action.AddConstraint(constraint);
			// The container is fetched by the new constraint's guid so redo and undo can reuse it.
			_container = _action.GetConstraintContainerById(_constraintguid);

			// Returns false even after adding the constraint.
			return false;
		}

		public bool Redo()
		{
			// Passes -1 as the insert position.
			_action.baseConstraints.InsertConstraintContainer(_container, -1);

			return false;
		}

		public bool Undo()
		{
			_action.baseConstraints.RemoveConstraintContainer(_container);

			return false;
		}
	}
}
