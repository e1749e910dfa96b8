using Entities.Animation.AnimXCurves;
using EntityTypes;
using Entities.Animation.Actions;
using Entities.Animation.Curves;
using Entities.Animation.Constraints;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Constraints.Collection;
using System;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands
{ 
	/// <summary>
	/// Adds a key at a time, or changes the key already at that exact time, and records the
	/// matching undo.
	/// </summary>
	public class AddAnimationKeyCommand : ICommand
		{
		private FloatCurve timeCurve;
		private TimeLong time;
		private float value;
		private BaseAction parentAction;

		// State tracking fields for proper undo operations
		private bool isModifyingExistingKey;
		private float originalValue;
		private int originalIndex;


		/// <summary>
		/// Gets the do path.
		/// </summary>
		public string doPath { get; private set; }

		/// <summary>
		/// Gets the undo path.
		/// </summary>
		public string undoPath { get; private set; }

		/// <summary>
		/// Gets the do values.
		/// </summary>
		public object[] doValues { get; private set; }

		/// <summary>
		/// Gets the undo values.
		/// </summary>
		public object[] undoValues { get; private set; }




		/// <summary>
		/// Initializes a new instance of the <see cref="AddAnimationKeyCommand"/> class.
		/// </summary>
		/// <param name="timeCurve">The time curve.</param>
		/// <param name="time">The time.</param>
		/// <param name="value">The value.</param>
		/// <exception cref="ArgumentNullException">
		/// timeCurve
		/// or
		/// parentAction
		/// </exception>
		public AddAnimationKeyCommand(BaseAction parentAction, FloatCurve timeCurve, TimeLong time, float value)
			{
			this.timeCurve = timeCurve ?? throw new ArgumentNullException(nameof(timeCurve));
			this.time = time;
			this.value = value;
			this.parentAction = parentAction ?? throw new ArgumentNullException(nameof(parentAction));
			}


		/// <summary>
		/// Adds the key to the curve.
		/// </summary>
		/// <returns></returns>
		public bool Do()
			{
			// The found key may lie before the time, so the time check below is needed to count as
			// a match.
			int existingKeyIndex = timeCurve.FindClosestIndexBinarySearchEndOfSegment(time);

			// Check if key already exists at this time (exact match)
			if (existingKeyIndex >= 0 && timeCurve.GetKeyTime(existingKeyIndex) == time)
			{
				// Modifying existing key - store original value for undo
				isModifyingExistingKey = true;
				originalValue = timeCurve.GetKeyValue(existingKeyIndex);
				originalIndex = existingKeyIndex;

				// Modify existing key value
				timeCurve.SetKeyValue(existingKeyIndex, value);

				// Set up command paths and values for modification
				doPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "MoveKey_FCURVE");
				doValues = new object[]
				{
					timeCurve.path,
					existingKeyIndex,
					time,
					value
				};

				undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "MoveKey_FCURVE");
				undoValues = new object[]
				{
					timeCurve.path,
					existingKeyIndex,
					time,
					originalValue
				};
			}
			else
			{
				// Adding new key
				int addedKeyIndex = timeCurve.AddKey(time, value);
				// The index returned by AddKey is what undo removes, so undo assumes no other keys
				// were inserted before it in the meantime.
				originalIndex = addedKeyIndex;

				// Set up command paths and values for addition
				doPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "AddKey_FCURVE");
				doValues = new object[]
				{
					timeCurve.path,
					time,
					value
				};

				// Undo passes the index, not the time, for removal.
				undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "RemoveKey_FCURVE");
				undoValues = new object[]
				{
					timeCurve.path,
					addedKeyIndex
				};
			}

			TimeAction timeAction = parentAction as TimeAction;
			if (timeAction != null)
				timeAction.fCurves.RequestTimeRangeUpdate();

			return true;
			}


		/// <summary>
		/// Performs the AddAnimationKey action.
		/// </summary>
		/// <returns></returns>
		public bool Redo() => Do();


		/// <summary>
		/// Performs the undo action - either removes added key or restores original value.
		/// </summary>
		/// <returns></returns>
		public bool Undo()
			{
			if (isModifyingExistingKey)
			{
				// Restore original value instead of removing the key
				timeCurve.SetKeyValue(originalIndex, originalValue);
			}
			else
			{
				// Remove the key that was added
				timeCurve.RemoveKeyAt(originalIndex);
			}

			TimeAction timeAction = parentAction as TimeAction;
			if (timeAction != null)
				timeAction.fCurves.RequestTimeRangeUpdate();

			return true;
			}
		}
	}
