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
    /// Store root transform rotation command
    /// </summary>
    /// <seealso cref="ICommand" />
    public class StoreRootTransformRotationCommand : ICommand
    {
        private readonly ActorClip _actorClip;
        private readonly Quaternion _previousRotation;
        private Quaternion _rotation;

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
        /// Initializes a new instance of the <see cref="StoreRootTransformRotationCommand"/> class.
        /// </summary>
        /// <param name="actorClip">The actor clip.</param>
        /// <param name="rotation">The rotation.</param>
        /// <exception cref="ArgumentNullException">actorClip</exception>
        public StoreRootTransformRotationCommand(ActorClip actorClip, Quaternion rotation)
        {
            // The previous rotation is read at construction and fixes what Undo returns to,
            // whatever Update does later.
            _actorClip = actorClip ?? throw new ArgumentNullException(nameof(actorClip));
            _rotation = rotation;
            _previousRotation = _actorClip.rootRotation;

            doPath = undoPath =
                SerializedPropertyChange.BuildPath(new string[] { actorClip.TotalPath, "set_root_transform_rotation" });

            doValues = new object[] { rotation };
            undoValues = new object[] { _previousRotation };
        }

        /// <summary>
        /// Performs the command
        /// </summary>
        /// <returns>bool</returns>
        public bool Do()
        {
            _actorClip.SetRootTransformRotation(_rotation);
            return true;
        }

        /// <summary>
        /// Re-performs the command
        /// </summary>
        /// <returns>bool</returns>
        public bool Redo() => Do();

        /// <summary>
        /// Unolds the command
        /// </summary>
        /// <returns>bool</returns>
        public bool Undo()
        {
            _actorClip.SetRootTransformRotation(_previousRotation);
            return true;
        }

        /// <summary>
        /// Updates the undo/redo value.
        /// </summary>
        /// <param name="newValue">The new value.</param>
        /// <returns>bool</returns>
        public bool Update(Quaternion newValue)
        {
            // Update only records the value for Redo and sync. Unlike the scale and position
            // updates, it does not apply the rotation to the clip.
            _rotation = newValue;
            doValues[0] = _rotation;
            return true;
        }

        public bool Update(object newValue, bool updateNewValue = true)
        {
            return Update((Quaternion)newValue);
        }
    }
}
