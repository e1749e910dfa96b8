/*
 * Turns snap spacing on or off for an actor clip. It writes the setting both to the first key of a
 * UseSnapSpacing curve on the body layer's TimeAction and to the main target's locomotion
 * component. Do reuses the curve when it exists and remembers its old value, or else creates a
 * one-key curve at time zero and notes that it did. Undo then either removes the created curve or
 * restores the old key. Each step stores alternating path and payload entries in doValues or
 * undoValues, requests a time range update and raises a clip change.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Connection;
using Entities.ExposedDetails;
using Entities.Helper;
using EntityTypes;

namespace EntitiesUserFunctions.Commands {
	public class SetActiveSnapSpacingCommand : ICommand {
		private readonly IActorClip _clip;
		private TimeAction _action;
		private NewtonComponent _newtonComponent;
		private readonly bool _setValue;
		private readonly float _setValueFloat;
		private bool _previousValue;
		private float _previousValueFloat;
		/// <summary>
		/// Set by every Do, so Undo follows whatever the latest Do or Redo found: true removes the
		/// curve, false restores the previous key.
		/// </summary>
		private bool _wasCurveCreated;

		private readonly string _reference = "*MainTarget*";
		private readonly string _path = "!.LocomotionComponent.UseSnapSpacing";

		public SetActiveSnapSpacingCommand(IActorClip clip, bool setValue) {
			this._clip = clip ?? throw new ArgumentNullException("clip");

			// Both lookups run once here, so later steps keep using this action and component; if
			// either is missing, construction throws.
			this._action = clip.GetBodyLayer().action as TimeAction ?? throw new NullReferenceException(
					string.Format("No body layer with a {0} available on clip {1}", typeof(TimeAction).ToString(), clip.Name));
			this._newtonComponent = clip.GetMainTargetNewton() ?? throw new NullReferenceException(
					string.Format("No main target {0} available on clip {1}", typeof(NewtonComponent).ToString(), clip.Name));

			this._setValue = setValue;
			// Curve keys hold the switch as a float, with true stored as 1 and false as 0.
			this._setValueFloat = setValue ? 1f : 0f;
		}

		public string doPath => "MultiplePropertiesPrefix";

		public string undoPath => "MultiplePropertiesPrefix";

		public object[] doValues { get; private set; }

		public object[] undoValues { get; private set; }

		public bool Do() {
			if (!_clip.TryGetSnapSpaceValue(out float prevValue) || prevValue == 0f) {
				//If using snapspacing for the first time, the value in the height box needs to be actualized and open the height enabled window
				_newtonComponent.locomotionComponent.SetDefaultEnabledSnapSpacingHeight(_action);
			}

			List<object> bundledCommands = new List<object>();
			// Key 0 of an existing curve is read as the switch. Its old value is saved before
			// being overwritten so Undo can restore it.
			if (_action.TryGetFCurve(_reference, _path, out IAnimationCurve existingCurve)) {
				var curve = (FloatCurve)existingCurve;
				_wasCurveCreated = false;
				_previousValue = curve.GetKeyBoolValue(0);
				_previousValueFloat = _previousValue ? 1f : 0f;
				curve.SetKeyBoolValue(0, _setValue);
				curve.SetDirty();

				// Two pairs follow. The first is a MoveKey_FCURVE path with the curve path, key
				// index 0, key time and new float. The second is the component's UseSnapSpacing
				// path with the bool.
				bundledCommands.AddRange(new object[]
				{
					SerializedPropertyChange.BuildPath(_action.TotalPath, "MoveKey_FCURVE"),
					new object[]{
						existingCurve.path,
						0,
						curve.GetKeyTime(0),
						_setValueFloat
					},
					ExposedPropertyFactory.BuildUniquePropertyTargetPath(_newtonComponent.locomotionComponent, "UseSnapSpacing"),
					new object[]{
						this._setValue
					}
				});
			}
			else {
				// The new curve holds a single key at time zero, and a later Undo removes the
				// whole curve instead of resetting a value.
				_wasCurveCreated = true;
				var curve = new FloatCurve(0, CurveKeyType.Float, TimeLong.zero, 100.0, false);
				curve.AddKey(TimeLong.zero, _setValue ? 1f : 0f);
				_action.AddFCurve(_reference, _path, curve);

				bundledCommands.AddRange(new object[]
				{
					SerializedPropertyChange.BuildPath(_action.TotalPath, "AddCurve_FCURVE"),
					new object[]{
						_reference,
						_path,
						curve
					},
					ExposedPropertyFactory.BuildUniquePropertyTargetPath(_newtonComponent.locomotionComponent, "UseSnapSpacing"),
					new object[]{
						this._setValue
					}
				});
			}

			_newtonComponent.locomotionComponent.UseSnapSpacing = _setValue;
			_action.fCurves.RequestTimeRangeUpdate();
			_clip.RaiseChangeRequested();

			doValues = bundledCommands.ToArray();

			return true;
		}

		public bool Redo() => Do();
		
		public bool Undo()
		{
			List<object> bundledCommands = new List<object>();
			if (_wasCurveCreated) {
				_action.RemoveFCurve(this._reference, _path);
				// Removing the created curve also sets the component flag to false.
				_newtonComponent.locomotionComponent.UseSnapSpacing = false;

				bundledCommands.AddRange(new object[]
				{
					SerializedPropertyChange.BuildPath(_action.TotalPath, "RemoveCurve_FCURVE"),
					new object[]{
					this._reference,
					this._path,
					},
					ExposedPropertyFactory.BuildUniquePropertyTargetPath(_newtonComponent.locomotionComponent, "UseSnapSpacing"),
					new object[]{
						false
					}
				});
			}
			else {
				if (_action.TryGetFCurve(this._reference, _path, out IAnimationCurve existingCurve)) {
					var curve = (FloatCurve)existingCurve;
					curve.SetKeyBoolValue(0, _previousValue);
					curve.SetDirty();
					_newtonComponent.locomotionComponent.UseSnapSpacing = _previousValue;

					bundledCommands.AddRange(new object[]
				{
						SerializedPropertyChange.BuildPath(_action.TotalPath, "MoveKey_FCURVE"),
						new object[]{
						existingCurve.path,
						0,
						curve.GetKeyTime(0),
						_previousValueFloat
					},
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(_newtonComponent.locomotionComponent, "UseSnapSpacing"),
				new object[]
				{
					_previousValue
				}
				});
				}
				else {
					// If the reused curve can no longer be found, the flag is forced off and Undo
					// fails without a time range update, a change request or new undoValues.
					_newtonComponent.locomotionComponent.UseSnapSpacing = false;
					return false;
				}
			}

			_action.fCurves.RequestTimeRangeUpdate();
			_clip.RaiseChangeRequested();

			this.undoValues = bundledCommands.ToArray();

			return true;
		}
	}
}
