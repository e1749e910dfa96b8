using Entities.Connection;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves;
using Entities.Animation.Constraints;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Constraints.Collection;
using EntityTypes;

namespace EntitiesUserFunctions.Commands
	{
	/// <summary>
	/// A command to clear a curve and add a key in one step.
	/// </summary>
	public class ClearCurveAndAddKeyCommand : ICommand
		{
		/// <summary>
		/// Only used to build paths and to request a time range update when it is a TimeAction.
		/// </summary>
		private readonly BaseAction parentAction;
		private FloatCurve timeCurve;
		private TimeLong time;
		private float value;
		private KeyInfo[] oldKeys;

		/// <summary>
		/// Gets the do path.
		/// </summary>
		public string doPath { get; }

		/// <summary>
		/// Gets the undo path.
		/// </summary>
		public string undoPath { get; }

		/// <summary>
		/// Gets or sets the do values.
		/// </summary>
		public object[] doValues { get; set; }

		/// <summary>
		/// Gets the undo values.
		/// </summary>
		public object[] undoValues { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ClearCurveAndAddKeyCommand"/> class.
		/// </summary>
		/// <param name="parentAction">The parent action.</param>
		/// <param name="timeCurve">The time curve.</param>
		/// <param name="time">The time.</param>
		/// <param name="value">The value.</param>
		/// <exception cref="System.ArgumentNullException">
		/// parentAction
		/// or
		/// timeCurve
		/// </exception>
		public ClearCurveAndAddKeyCommand(BaseAction parentAction, FloatCurve timeCurve, TimeLong time, float value)
			{
			this.parentAction = parentAction ?? throw new System.ArgumentNullException(nameof(parentAction));
			this.timeCurve = timeCurve ?? throw new System.ArgumentNullException(nameof(timeCurve));
			this.time = time;
			this.value = value;

			doPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "ClearAndAddKey_FCURVE");
			// The undo path is the plural key form because undo restores every old key, not just
			// one.
			undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "ClearAndAddKeys_FCURVE");

			// One KeyInfo is reused across iterations; each Add and array store takes a copy,
			// because the keys are handled by value here.
			KeyInfo keyInfo = new KeyInfo();

			System.Collections.Generic.List<KeyInfo> oldKeysList = new System.Collections.Generic.List<KeyInfo>(timeCurve.keyCount);
			// Keys are captured when the command is built, not in Do, so undo restores the curve
			// as it was at construction.
			oldKeys = new KeyInfo[timeCurve.keyCount];

			for (int i = 0; i < timeCurve.keyCount; i++)
				{
				timeCurve.GetKeyInfo(i, ref keyInfo);
				oldKeysList.Add(keyInfo);
				oldKeys[i] = keyInfo;
				}

			undoValues = 
				new object[] 
					{ 
					timeCurve.path,
					oldKeysList.ToArray() 
					};

			doValues = new object[]
				{
				timeCurve.path,
				time,
				value
				};
			}


		/// <summary>
		/// Performs the clear and add key action.
		/// </summary>
		/// <returns></returns>
		public bool Do()
			{
			// Every existing key is dropped first, so afterwards the curve holds exactly one key
			// at the given time.
			timeCurve.Clear();

			timeCurve.AddKey(time, value);

			TimeAction timeAction = parentAction as TimeAction;
			if (timeAction != null)
				timeAction.fCurves.RequestTimeRangeUpdate();

			return true;
			}


		/// <summary>
		/// Performs the redo action.
		/// </summary>
		/// <returns></returns>
		public bool Redo() => Do();


		/// <summary>
		/// Performs the undo action.
		/// </summary>
		/// <returns></returns>
		public bool Undo()
			{
			timeCurve.Clear();

			// An empty snapshot leaves the curve cleared.
			for (int i = 0; i < oldKeys.Length; i++)
				timeCurve.AddKey(ref oldKeys[i]);

			TimeAction timeAction = parentAction as TimeAction;
			if (timeAction != null)
				timeAction.fCurves.RequestTimeRangeUpdate();

			return true;
			}
		}
	}
