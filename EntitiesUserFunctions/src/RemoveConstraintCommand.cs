/*
 * Removes a constraint from an action by guid and puts it back on undo. Do and Redo first look up
 * the constraint's container and its index in baseConstraints, then remove the constraint. Undo
 * inserts that same container at the remembered index. doPath, undoPath and the values arrays are
 * never assigned and stay null.
 */
using System;
using Entities;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Curves.Collection;
using Entities.Components;
using Entities.Connection;
using Entities.Persistence;

namespace EntitiesUserFunctions.Commands {
	public class RemoveConstraintCommand : ICommand {
		private BaseAction _action;
		private BaseConstraint _constraint;
		/// <summary>
		/// The container's position before removal. Undo reinserts the container there, so the
		/// order of the remaining constraints is kept.
		/// </summary>
		private int _constraintcontainerindex;
		private Guid _actionguid;
		private Guid _constraintguid;
		private ConstraintContainer _constraintcontainer;

		public RemoveConstraintCommand(BaseConstraint baseConstraint, BaseAction baseAction) {
			this._action = baseAction;
			this._constraint = baseConstraint;
			this._actionguid = this._action.guid;
			this._constraintguid = baseConstraint.guid;
		}

		public RemoveConstraintCommand(Guid ConstraintGuid, Guid ActionGuid) {
			this._constraintguid = ConstraintGuid;
			this._actionguid = ActionGuid;
			throw new NotImplementedException("new RemoveConstraintCommand with guid not implemented");
		}


		public bool Do() {
			// Both lookups run before RemoveConstraint, while the guid is still present in the
			// action.
			_constraintcontainer = _action.GetConstraintContainerById(_constraintguid);
			_constraintcontainerindex = _action.baseConstraints.IndexOfConstraint(_constraintguid);
			_action.RemoveConstraint(_constraintguid);
			return false;
		}

		public bool Redo() {
			_constraintcontainer = _action.GetConstraintContainerById(_constraintguid);
			_constraintcontainerindex = _action.baseConstraints.IndexOfConstraint(_constraintguid);
			_action.RemoveConstraint(_constraintguid);
			return false;
		}

		public bool Undo() {
			_action.baseConstraints.InsertConstraintContainer(_constraintcontainer, _constraintcontainerindex);
			return false;
		}

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; }
	}
}
