/*
 * Moves an actor back to its local origin and restores its earlier position on undo. The
 * constructor reads the hip entity's transform position as the undo target. It throws when the
 * actor, its humanoid component or the hip's entity transform is missing. Do calls ResetPosition
 * with Vector3.Zero and Undo with the recorded position, and both directions share one
 * ResetPosition path.
 */
using System;
using System.Numerics;
using Entities.Components;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands {
	public class ResetActorPositionToLocalOriginCommand : ICommand
	{
		private readonly NewtonComponent _actor;
		private readonly Vector3 _positionOffset;
		private readonly Vector3 _prevPositionOffset;

		public ResetActorPositionToLocalOriginCommand(NewtonComponent actor)
		{
			_actor = actor ?? throw new ArgumentNullException("[ResetActorPositionToLocalOriginCommand] actor must be not null");
			_positionOffset = Vector3.Zero;

			var transform = _actor.humanoidComponent?.hip.entity?.transform;
			if (transform == null)
			{
				throw new ArgumentNullException($"[ResetActorPositionToLocalOriginCommand] actor hip's transform component is empty");
			}

			// The position is captured once here, so a Redo and Undo pair always returns to this
			// position.
			_prevPositionOffset = transform.position;

			doPath = SerializedPropertyChange.BuildPath(actor.TotalPath, "ResetPosition");
			doValues = new object[] { _positionOffset };

			undoPath = doPath;
			undoValues = new object[] { _prevPositionOffset };
		}

		public bool Do()
		{
			_actor.ResetPosition(_positionOffset);
			return true;
		}

		public bool Redo() => Do();

		public bool Undo()
		{
			_actor.ResetPosition(_prevPositionOffset);
			return true;
		}

		#region Public Properties
		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; }
		#endregion
	}
}
