using System;
using System.Xml.Serialization;
using Entities;
using EntityMathematics;
using Entities.Animation;
using System.Numerics;
using EntityTypes;
using Entities.Animation.Layers;
using Entities.Persistence;
using Entities.Animation.TimeTransform;
using Entities.Helper;
using Entities.Connection;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.Animation;
using Entities.ExposedDetails;

using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.Transform
{
    /// <summary>
    /// Stores root transform scale command
    /// </summary>
    /// <seealso cref="ICommand" />
	public class StoreRootTransformScaleCommand : ICommand
	{
		private readonly ActorClip _actorClip;
		private readonly Vector3 _previousScale;
		private Vector3 _scale;

		/// <summary>
		/// Gets the do path.
		/// </summary>
		/// <value>
		/// The do path.
		/// </value>
		public string doPath { get; private set; }

		/// <summary>
		/// Gets the undo path.
		/// </summary>
		/// <value>
		/// The undo path.
		/// </value>
		public string undoPath { get; private set; }

		/// <summary>
		/// Gets the do values.
		/// </summary>
		/// <value>
		/// The do values.
		/// </value>
		public object[] doValues { get; private set; }

		/// <summary>
		/// Gets the undo values.
		/// </summary>
		/// <value>
		/// The undo values.
		/// </value>
		public object[] undoValues { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="StoreRootTransformScaleCommand"/> class.
		/// </summary>
		/// <param name="scale">The scale.</param>
		/// <exception cref="ArgumentNullException">actorClip</exception>
		public StoreRootTransformScaleCommand(ActorClip actorClip, Vector3 scale)
		{
			// Previous scale is captured here and kept through UpdateScale and Update, so Undo
			// always returns to the scale from before the command.
			_actorClip = actorClip ?? throw new ArgumentNullException(nameof(actorClip));
			_scale = scale;
			_previousScale = _actorClip.rootScale;

			doPath = undoPath =
				SerializedPropertyChange.BuildPath(new string[] { actorClip.TotalPath, "set_root_transform_scale" });

			doValues = new object[] { scale };
			undoValues = new object[] { _previousScale };
		}

		/// <summary>
		/// Updates the undo/redo scale.
		/// </summary>
		/// <param name="scale">The scale.</param>
		public void UpdateScale(Vector3 scale)
		{
			// UpdateScale applies the scale immediately; Update below only records it for Do, Redo
			// and sync.
			doValues[0] = scale;
			_scale = scale;
			_actorClip.SetRootTransformScale(scale);
		}

		/// <summary>
		/// Performs the command
		/// </summary>
		/// <returns>bool</returns>
		public bool Do()
		{
			_actorClip.SetRootTransformScale(_scale);
			return true;
		}

		/// <summary>
		/// Re-performs the command
		/// </summary>
		/// <returns>bool</returns>
        public bool Redo() => Do();

		/// <summary>
		/// Undoes the command
		/// </summary>
		/// <returns>bool</returns>
		public bool Undo()
		{
			_actorClip.SetRootTransformScale(_previousScale);
			return true;
		}

		/// <summary>
		/// Updates the undo/redo scale.
		/// </summary>
		/// <param name="newValue">The new value.</param>
		/// <returns>bool</returns>
		public bool Update(Vector3 newValue)
		{
			_scale = newValue;
			doValues[0] = newValue;
			return true;
		}

		public bool Update(object newValue, bool updateNewValue = true)
		{
			return Update((Vector3)newValue);
		}
	}
}
