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
    /// Stores the actor clip root transform position
    /// </summary>
    /// <seealso cref="ICommand" />
    public class StoreRootTransformPositionCommand : ICommand
    {
        /// <summary>
        /// Position is applied both to the clip's stored root and, when there is a valid main
        /// target, to that target's root world position.
        /// </summary>
        private readonly ActorClip _actorClip;
        private readonly Vector3 _previousPosition;
        private Vector3 _position;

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
        /// Initializes a new instance of the <see cref="StoreRootTransformPositionCommand"/> class.
        /// </summary>
        /// <param name="actorClip">The actor clip.</param>
        /// <param name="position">The position.</param>
        /// <exception cref="ArgumentNullException">actorClip</exception>
        public StoreRootTransformPositionCommand(ActorClip actorClip, Vector3 position)
        {
            _actorClip = actorClip ?? throw new ArgumentNullException(nameof(actorClip));
            _position = position;
            // The previous position is read at construction, so anything that changes the root
            // between construction and Do is lost on Undo.
            _previousPosition = _actorClip.rootPosition;

            doPath = undoPath =
                SerializedPropertyChange.BuildPath(new string[] { actorClip.TotalPath, "set_root_transform_position" });

            doValues = new object[] { position };
            undoValues = new object[] { _previousPosition };
        }

        /// <summary>
        /// Performs the command execution
        /// </summary>
        /// <returns>bool</returns>
        public bool Do()
        {
            _actorClip.SetRootTransformPosition(_position);

            if (_actorClip.HasValidMainTarget())
                _actorClip.GetMainTargetNewton().entity.root.transform.SetWorldPosition(_position);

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
            _actorClip.SetRootTransformPosition(_previousPosition);

            if (_actorClip.HasValidMainTarget())
                _actorClip.GetMainTargetNewton().entity.root.transform.SetWorldPosition(_previousPosition);

            return true;
        }

        /// <summary>
        /// Updates the position value for the Undo/Redo operation.
        /// </summary>
        /// <param name="position">The position</param>
        public void UpdatePosition(Vector3 position)
        {
            // Changes only the clip's stored root during the live update, not the main target's
            // transform; Do writes both. The undo value stays the one from construction.
            doValues[0] = position;
            _position = position;
            _actorClip.SetRootTransformPosition(position);
        }

        public bool Update(object newValue, bool updateNewValue = true)
        {
            UpdatePosition((Vector3)newValue);
            return true;
        }
    }
}
