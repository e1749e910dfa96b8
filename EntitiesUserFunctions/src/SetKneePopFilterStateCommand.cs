/*
 * Toggles the useTwistNPopSmoothing flag of a clip's locomotion constraint as an undoable command.
 * The constructor finds the first layer whose action holds a LocomotionConstraint and remembers
 * the constraint, its layer and its index in the action's constraint list. It also reads the
 * current flag as the undo value. Do builds the serialized property path from the layer type, sets
 * the flag and raises a change request on the clip. Redo and Undo only write the flag and raise
 * the request, reusing the path and values set by Do.
 */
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

namespace EntitiesUserFunctions.Commands
{
    /// <summary>
    /// Command to enable/disable kpf for clip/layer using locomotion constraint
    /// </summary>
    /// <seealso cref="EntitiesUserFunctions.ICommand" />
    public class SetKneePopFilterStateCommand : ICommand
	{
        #region Fields

        /// <summary>
        /// The clip which value is being changed
        /// </summary>
		private readonly IActorClip _clip;

        /// <summary>
        /// Assigned as a side effect of GetIndex, not through its out parameters.
        /// </summary>
        private LocomotionConstraint _constraint;

        /// <summary>
        /// Desired value to set
        /// </summary>
        private readonly bool _setValue;

        /// <summary>
        /// The previous value
        /// </summary>
        private readonly bool _previousValue;

        /// <summary>
        /// Layer in which the constraint using the setting is located
        /// </summary>
        private readonly BaseLayer _parentLayer;

        /// <summary>
        /// Indexof the settings container in the layer
        /// </summary>
        private readonly int _constraintIndex;

        #endregion

        #region Public Properties

        /// <summary>
        /// Do path
        /// </summary>
        public string doPath { get; set; }
        
        /// <summary>
        /// Undo path
        /// </summary>
        public string undoPath => doPath;

        /// <summary>
        /// Do values
        /// </summary>
        public object[] doValues { get; set; }

        /// <summary>
        /// Undo values
        /// </summary>
        public object[] undoValues { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public SetKneePopFilterStateCommand(IActorClip clip, bool active)
		{
			_clip = clip ?? throw new ArgumentNullException(nameof(clip));
            _setValue = active;

            // Must run before the next line, because this call is what assigns _constraint.
            GetIndex(clip, out _parentLayer, out _constraintIndex);

            _previousValue = _constraint.useTwistNPopSmoothing;
		}

        #endregion

        #region Command Functions

        /// <summary>
        /// Do
        /// </summary>
        /// <returns></returns>
        public bool Do()
		{
		    switch (_parentLayer)
		    {
		        // For a live reference layer the path starts at the layer's action, so no layer
		        // index is needed.
		        case LiveTimeActionReferenceLayer layer:
		            doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(layer.action,
		                "constraints", "containers", _constraintIndex, "constraint", "useTwistNPopSmoothing");

		            doValues = new object[] {_setValue};
		            undoValues = new object[] {_previousValue};
                    break;
                case TimeActionInstanceLayer timeActionInstanceLayer:
                    // An instance layer is reached through the clip, so its index in the clip's
                    // layer list becomes part of the path.
                    var layerIndex = _clip.GetLayers().IndexOf(timeActionInstanceLayer);
		            doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(_clip,
		                "layers", layerIndex, "timeAction", "constraints", "containers", _constraintIndex,
		                "constraint", "useTwistNPopSmoothing");

                    doValues = new object[] {_setValue};
                    undoValues = new object[] {_previousValue};
                    break;
                default:
		            // Thrown before the flag is written, so an unsupported layer leaves the
		            // constraint unchanged.
		            throw new NotSupportedException($"Parent layer is of an unsupported type '{_parentLayer.GetType()}'.");
		    }

            _constraint.useTwistNPopSmoothing = _setValue;

            _clip.RaiseChangeRequested();
			return true;
		}

        /// <summary>
        /// Redo
        /// </summary>
        /// <returns></returns>
		public bool Redo()
		{
			_constraint.useTwistNPopSmoothing = _setValue;

            _clip.RaiseChangeRequested();
			return true;
		}

        /// <summary>
        /// Undo
        /// </summary>
        /// <returns></returns>
		public bool Undo()
		{
			_constraint.useTwistNPopSmoothing = _previousValue;

            _clip.RaiseChangeRequested();
			return true;
		}

        /// <summary>
        /// Stops at the first layer whose action has a LocomotionConstraint; later layers are not
        /// inspected. Example: with layer A (no locomotion constraint) and layer B (one at index
        /// 2), the result is layer B with index 2.
        /// </summary>
        private void GetIndex(IActorClip clip, out BaseLayer parentLayer, out int constraintIndex)
        {
            foreach (BaseLayer layer in clip.GetLayers())
            {
                if (layer.action.baseConstraints.GetConstraintByType(typeof(LocomotionConstraint)) is LocomotionConstraint constraint)
                {
                    _constraint = constraint;
                    parentLayer = layer;
                    constraintIndex = layer.action.baseConstraints.IndexOfConstraint(_constraint.guid);
                    // A negative index means the action's constraint list does not know this
                    // constraint's guid.
                    if (constraintIndex < 0) throw new IndexOutOfRangeException("Given constraint does not belong to given clip.");
                    return;
                }
            }

            // Reached only when no layer's action holds a LocomotionConstraint.
            throw new NullReferenceException("Given constraint does not belong to given clip.");
        }

        #endregion
    }
}
