/*
 * Adds a constraint of a chosen type to an animation action, linking a constrained component and
 * optionally a source component through animatable keys on the action's layer. Do finds the
 * animatable that owns each component, picks or creates the layer, registers any animatable
 * references the layer lacks, then builds and adds the constraint. It records the constraint's
 * guid, the component paths, the keys and which references it added. Redo rebuilds an equal
 * constraint from those records with the same guid, and Undo removes the constraint by guid along
 * with only the references Do added. Do, Redo and Undo all return false, so the command manager
 * raises no property-change event for this command.
 */
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using System;

namespace EntitiesUserFunctions.Commands
{
    public class AddConstraintCommand : ICommand
    {
        /// <summary>
        /// Set from the layer, either in the constructor or when Do picks a layer; every later step
        /// works on this action.
        /// </summary>
        private BaseAction _action = null;
        private readonly AnimationClip _take;
        private BaseLayer _layer;
        private AnimatableComponent _constrainedAnimatable;
        private AnimatableComponent _sourceAnimatable;

        private readonly Entities.Components.EntityComponent _constrainedComponent;
        private readonly Entities.Components.EntityComponent _sourceComponent = null;
        private readonly bool _doSnap;

        private readonly Type _type;
        private string _constrainedComponentPath = "";
        private string _sourceComponentPath = "";
        /// <summary>
        /// Guid of the constraint created in Do. Redo stamps it on the rebuilt instance so Undo and
        /// FindConstraint can find it by id.
        /// </summary>
        private Guid _constraintguid;

        private string _constrainedAnimatableKey = "";
        private string _sourceAnimatableKey = "";
        /// <summary>
        /// These flags record whether Do registered each key itself. Undo removes, and Redo
        /// re-adds, only those references and leaves ones the layer already had.
        /// </summary>
        private bool _constrainedAnimatableKeyAdded = false;
        private bool _sourceAnimatableKeyAdded = false;

        private readonly Serilog.ILogger _logger;
        public AddConstraintCommand(
            AnimationClip take, BaseLayer layer, Type type,
            Entities.Components.EntityComponent constrainedComponent,
            Entities.Components.EntityComponent sourceComponent = null,
            bool doSnap = false)
        {
            _constrainedComponent = constrainedComponent;
            _sourceComponent = sourceComponent;
            _take = take;
            _layer = layer;
            _action = _layer?.action;
            _type = type;
            _doSnap = doSnap;
            _logger = Logger.GetLogger<AddConstraintCommand>();
        }

        public bool Do()
        {
            // The nearest animatable among the entity's parents owns the constrained component;
            // without one the constraint has no key to refer through.
            AnimatableComponent constrainedAnimatable =
                _constrainedComponent.entity.GetComponentInParent<AnimatableComponent>();

            if (constrainedAnimatable == null)
            {
                _logger.Error($"Constrained entity {_constrainedComponent.entity.name} is not animatable");
                return false;
            }
            _constrainedAnimatable = constrainedAnimatable;

            if (_layer == null)
            {
                // With no layer given, the last layer in the take whose main target is this
                // animatable is reused. Only when none matches is a new layer created and added to
                // the take.
                _layer = _take.GetLayers().FindLast(x => x.mainTarget.component == constrainedAnimatable);
                if (_layer == null)
                {
                    _layer = new TimeActionInstanceLayer("Constraint Data");
                    _layer.mainTarget.SetComponentSilently(constrainedAnimatable);
                    _take.AddLayer(_layer);
                }
                _action = _layer.action;
            }

            if (!_type.IsSubclassOf(typeof(BaseConstraint)))
            {
                throw new Exception("Type must be subclass of BaseConstraint");
            }
            // Activator needs a parameterless constructor on the type; the guid is read from the
            // new instance.
            BaseConstraint constraint = Activator.CreateInstance(_type) as BaseConstraint;
            _constraintguid = constraint.guid;

            if (_constrainedComponent.GetType() != constraint.GetConstraintComponentType())
            {
                throw new Exception(
                    "Constraint Type does not match ConstrainedComponent type");
            }
            // The path is relative to the animatable, so the constraint names the component by the
            // animatable's key plus this path.
            _constrainedComponentPath = constrainedAnimatable.GetPathForComponent(_constrainedComponent);

            _constrainedAnimatableKeyAdded = false;
            // When the layer has no key for the animatable, the key returned through out is
            // registered on the action here and marked as added.
            if (!_layer.TryGetKeyForAnimatable(constrainedAnimatable, out _constrainedAnimatableKey))
            {
                _action.AddReference(_constrainedAnimatableKey, constrainedAnimatable);
                _constrainedAnimatableKeyAdded = true;
            }

            constraint.SetComponentReference(_constrainedComponentPath, _constrainedAnimatableKey);

            if (_sourceComponent != null)
            {
                // The source goes into slot 1 and is type-checked against that slot. The
                // constrained component uses the overload without a slot index.
                if (_sourceComponent.GetType() != constraint.GetSourceComponentType(1))
                {
                    throw new Exception(
                        "Constraint Type does not match SourceComponent type");
                }

                _sourceAnimatable =
                    _sourceComponent.entity.GetComponentInParent<AnimatableComponent>();

                if (_sourceAnimatable == null)
                {
                    _logger.Error($"Source entity {_sourceComponent.entity.name} is not animatable");
                    return false;
                }

                _sourceComponentPath = _sourceAnimatable.GetPathForComponent(_sourceComponent);

                _sourceAnimatableKeyAdded = false;
                if (!_layer.TryGetKeyForAnimatable(_sourceAnimatable, out _sourceAnimatableKey))
                {
                    _action.AddReference(_sourceAnimatableKey, _sourceAnimatable);
                    _sourceAnimatableKeyAdded = true;
                }

                constraint.SetComponentReference(1, _sourceComponentPath, _sourceAnimatableKey);

                if (_doSnap)
                {
                    // Snapping happens only when a source exists, and it uses every animatable on
                    // the layer.
                    constraint.Snap(_layer.animatables.ToArray());
                }
            }

            _action.AddConstraint(constraint);
            return false;
        }

        public bool Redo()
        {
            BaseConstraint constraint = Activator.CreateInstance(_type) as BaseConstraint;
            // Reusing the guid from Do keeps Undo's lookup by id valid across repeated undo and
            // redo.
            constraint.SetGuid(_constraintguid);
            constraint.SetComponentReference(_constrainedComponentPath, _constrainedAnimatableKey);

            if (_constrainedAnimatableKeyAdded)
            {
                _action.AddReference(_constrainedAnimatableKey, _constrainedAnimatable);
            }
            // Both source fields stay empty unless Do handled a source component, so this branch
            // runs only for constraints that had one.
            if (_sourceComponentPath.Length>0 && _sourceAnimatableKey.Length > 0)
            {
                constraint.SetComponentReference(1, _sourceComponentPath, _sourceAnimatableKey);
                if (_sourceAnimatableKeyAdded) _action.AddReference(_sourceAnimatableKey, _sourceAnimatable);
                if (_doSnap)
                {
                    constraint.Snap(_layer.animatables.ToArray());
                }
            }
            
            _action.AddConstraint(constraint);
            return false;
        }

        public bool Undo()
        {
            // The constraint is found through its container by guid, and the whole container is
            // removed from the action.
            var constraintContainer = _action.GetConstraintContainerById(_constraintguid);
            _action.baseConstraints.RemoveConstraintContainer(constraintContainer);
            if (_constrainedAnimatableKeyAdded)
            {
                _action.RemoveReference(_constrainedAnimatableKey);
            }

            if (_sourceAnimatableKeyAdded)
            {
                _action.RemoveReference(_sourceAnimatableKey);
            }
            return false;
        }

        /// <summary>
        /// These are never assigned and stay null. The manager reads them only after a true result,
        /// which this command never returns.
        /// </summary>
        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        /// <summary>
        /// Returns null while no action is known, which is the case before Do when no layer was
        /// passed in.
        /// </summary>
        public BaseConstraint FindConstraint()
        {
            return _action?.baseConstraints.GetConstraintById(_constraintguid);
        }
    }
}
