/*
 * Switches one constraint of a given type on or off within a clip and switches it back. Do scans
 * every layer of the clip. Each layer whose action holds a constraint of that type replaces the
 * remembered constraint and its previous active flag. A LiveTimeActionReferenceLayer or
 * TimeActionInstanceLayer also rebuilds the property path and values. Redo and Undo reuse the
 * constraint found by Do without searching again, and each successful step raises a change request
 * on the clip.
 */
using System;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using Entities.ExposedDetails;
using EntityTypes;

namespace EntitiesUserFunctions.Commands {
	public class SetActiveConstraintCommand : ICommand {
		private readonly IClip _clip;
		private readonly Type _type;
		private BaseConstraint _constraint;
		private readonly bool _setValue;
		private bool _previousValue;

		public SetActiveConstraintCommand(IClip clip, Type constraintType, bool active) {
			// IsSubclassOf is strict, so typeof(BaseConstraint) itself is rejected along with
			// unrelated types.
			if(!constraintType.IsSubclassOf(typeof(BaseConstraint))) throw new Exception("Incorrect constraint type : "+ constraintType.ToString() + " is not sub class of BaseConstraint");
			this._clip = clip ?? throw new ArgumentNullException("clip");
			this._setValue = active;
			this._type = constraintType;
		}

		public string doPath { 
			get; 
			set; 
		}
		public object[] doValues { 
			get; 
			set; 
		}

		public string undoPath { get => doPath; }
		public object[] undoValues { 
			get; 
			set; 
		}

		public bool Do() {
			foreach (var layer in _clip.GetLayers()) {
				var constraint = layer.action.baseConstraints.GetConstraintByType(_type);
				if (constraint != null) {
					_constraint = constraint;
					_previousValue = _constraint.isConstraintActive;
					// Live reference layers address the flag through the referenced action's own
					// path, using the constraint's index in that action's container list.
					if (layer is LiveTimeActionReferenceLayer liveLayer) {
						var constraintIndex = liveLayer.action.baseConstraints.IndexOfConstraint(constraint.guid);
						this.doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveLayer.action,
							"constraints",
							"containers",
							constraintIndex, "constraint",
							"isConstraintActive");
						this.doValues = new object[] { this._setValue };
						this.undoValues = new object[] { _previousValue };
					}

					// Instance layers address the flag through the clip. For example, layer 2 and
					// constraint 0 give layers, 2, timeAction, constraints, containers, 0,
					// constraint, isConstraintActive.
					if (layer is TimeActionInstanceLayer timeActionInstanceLayer) {
						var layerIndex = _clip.GetLayers().IndexOf(timeActionInstanceLayer);
						var constraintIndex = timeActionInstanceLayer.action.baseConstraints.IndexOfConstraint(constraint.guid);
						this.doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(_clip,
							"layers",
							layerIndex,
							"timeAction",
							"constraints",
							"containers",
							constraintIndex, "constraint",
							"isConstraintActive");
						this.doValues = new object[] { this._setValue };
						this.undoValues = new object[] { _previousValue };
					}
				}
			}
			// Do succeeds only after a match was found and a path and values were built. The flag
			// is then set on the last matching constraint alone.
			if (_constraint != null && this.doPath != null && this.doValues != null && this.undoValues != null) {
				_constraint.isConstraintActive = this._setValue;
				_clip.RaiseChangeRequested();
				return true;
			}
			else {
				return false;
			}
		}

		public bool Redo() {
			if (_constraint != null) {
				_constraint.isConstraintActive = this._setValue;
				_clip.RaiseChangeRequested();
				return true;
			}
			return false;
		}

		public bool Undo() {
			if (_constraint != null) {
				_constraint.isConstraintActive = this._previousValue;
				_clip.RaiseChangeRequested();
				return true;
			}
			return false;
		}
	}
}
