using Entities.Connection;
using Entities.Animation.ClipPlayer;
using Entities.Helper;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves;
using Entities.Animation.Constraints;


// Command to set the start and end of the ClipGroup
namespace EntitiesUserFunctions.Commands
	{ 
	/// <summary>
	/// Sets the play range of a ClipGroup and restores the previous one on undo.
	/// </summary>
	public class ClipGroupRangeChangeCommand : ICommand
		{
		private ClipGroup clipGroup;
		private readonly TimeRangeLong range;
		private readonly TimeRangeLong oldRange;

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
		/// Gets or sets the undo values.
		/// </summary>
		public object[] undoValues { get; set; }

	
		/// <summary>
		/// Initializes a new instance of the <see cref="ClipGroupRangeChangeCommand"/> class.
		/// </summary>
		/// <param name="clipGroup">The clip group.</param>
		/// <param name="newRange">The new range.</param>
		public ClipGroupRangeChangeCommand(ClipGroup clipGroup, TimeRangeLong newRange)
			{
			// The old range is read at construction, so if something else changes the range before
			// Do, undo still goes back to this value.
			oldRange = clipGroup.GetPlayRange();
			range = newRange;
			doValues = new object[]
				{
				range,
				};

			undoValues = new object[]
				 {
				oldRange,
				 };

			this.clipGroup = clipGroup;
			// Do and undo share one path; only the range value differs.
			doPath = undoPath = SerializedPropertyChange.BuildPath(clipGroup.TotalPath, "rangeChange");
			}


		/// <summary>
		/// Dos this instance.
		/// </summary>
		/// <returns></returns>
		public bool Do()
			{
			clipGroup.SetPlayRange(range);
			return true;
			}


		/// <summary>
		/// Redoes this instance.
		/// </summary>
		/// <returns></returns>
		public bool Redo()
			{
			return Do();
			}


		/// <summary>
		/// Undoes this instance.
		/// </summary>
		/// <returns></returns>
		public bool Undo()
			{
			// Undo does not check that the range is still the one Do set.
			clipGroup.SetPlayRange(oldRange);
		
			return true;
			}
		}
	}
