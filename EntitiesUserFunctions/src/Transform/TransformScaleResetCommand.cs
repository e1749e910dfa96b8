/*
 * Resets a transform's local scale to one as a command, and computes everything at construction:
 * the previous scale, the target path built from the transform's TotalPath and the "ts" key, and
 * both payloads. Do and Redo set (1, 1, 1); Undo restores the captured scale.
 */
using System;
using System.Numerics;
using Entities;
using Entities.Components;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.Transform {
	public class TransformScaleResetCommand : ICommand {
		private readonly TransformComponent _transformComponent;
		private readonly Vector3 _newScale;
		private readonly Vector3 _prevScale;

		public TransformScaleResetCommand(TransformComponent transformComponent) {
			_transformComponent = transformComponent ?? throw new ArgumentNullException(nameof(transformComponent));

			_newScale = Vector3.One;
			// Read at construction, so Undo restores the scale present when the command was
			// created, not the scale present when Do ran.
			_prevScale = _transformComponent.localScale;

			doPath = SerializedPropertyChange.BuildPath(_transformComponent.TotalPath, "ts");
			doValues = new object[] {_newScale};

			undoPath = doPath;
			undoValues = new object[] {_prevScale};
		}

		public bool Do() {
			_transformComponent.SetLocalScale(_newScale);
			return true;
		}

		public bool Redo() {
			return Do();
		}

		public bool Undo() {
			_transformComponent.SetLocalScale(_prevScale);
			return true;
		}

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; }
	}
}
