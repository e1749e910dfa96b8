/*
 * Applies a humanoid mesh visibility state to an animatable component and, when the entity has an
 * actor clip, replaces the keyed value on that clip's root layer. Do sets the live state, then
 * builds paired do and undo lists that root-layer creation and keying also append to, and stores
 * them as the doValues and undoValues arrays. Redo repeats Do. Undo restores the state captured at
 * construction and rekeys it on the same time action.
 */
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Helper.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EntitiesUserFunctions.Commands
{
    /// <summary>
    /// Sets humanoid mesh visibility and, when an actor clip exists, keys it on the clip's root
    /// layer.
    /// </summary>
    public class ChangeHumanoidMeshVisibilityCommand : ICommand
    {

        private readonly AnimatableComponent _animatableComponent;
        private readonly IActorClip _actorClip;
        private readonly MeshVisibilityState _oldVisibilityState;
        private readonly MeshVisibilityState _visibilityState;

        /// <summary>
        /// Set only inside Do, so before any Do it is null and Undo restores only the live state.
        /// </summary>
        private TimeAction _timeAction;

        public string doPath { get; }
        public string undoPath { get; }

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public ChangeHumanoidMeshVisibilityCommand(AnimatableComponent animatableComponent, MeshVisibilityState visibilityState)
        {
            _visibilityState = visibilityState;
            _animatableComponent = animatableComponent ?? throw new ArgumentNullException(nameof(animatableComponent));
            // The old state is taken at construction, the same as the entity-visibility command.
            _oldVisibilityState = _animatableComponent.HumanoidMeshVisibilityState;
            // Both paths are the same fixed prefix; the properties affected are named by the path
            // entries inside the value lists.
            doPath = undoPath = "MultiplePropertiesPrefix";
            WorldHelper.TryGetActorClip(_animatableComponent.entity, out _actorClip);
        }

        public bool Do()
        {
            _animatableComponent.SetHumanoidMeshVisibilityState(_visibilityState);

            List<object> doValues = new List<object>();
            List<object> undoValues = new List<object>();


            // The first two entries pair a property target path with a one-element array holding
            // its value, path before value.
            doValues.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, "HumanoidMeshVisibilityState"));
            doValues.Add(new object[] { _visibilityState });

            undoValues.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, "HumanoidMeshVisibilityState"));
            undoValues.Add(new object[] { _oldVisibilityState });

           

            if (_actorClip != null)
            {
                BaseLayer rootLayer = _actorClip.AddRootLayerIfNotExist(doValues, undoValues);
                // The cast requires the root layer's action to be a TimeAction; any other action
                // type throws InvalidCastException here.
                _timeAction = (TimeAction)rootLayer.action;
                // The key value is read back from the component after setting it, not taken from
                // the requested state.
                _timeAction.ClearAndKeyProperty(_animatableComponent.HumanoidMeshVisibilityState,
                    _animatableComponent,
                    "*MainTarget*",
                    "HumanoidMeshVisibilityState",
                    bundledCommands: doValues,
                    undoBundledCommands: undoValues);
            }

            this.doValues = doValues.ToArray();
            this.undoValues = undoValues.ToArray();

            return true;
        }

        /// <summary>
        /// Each run rebuilds both lists from scratch and replaces the arrays stored by the previous
        /// run.
        /// </summary>
        public bool Redo() => Do();

        public bool Undo()
        {
            _animatableComponent.SetHumanoidMeshVisibilityState(_oldVisibilityState);

            // No bundled lists are passed, so doValues and undoValues keep what the last Do
            // recorded.
            _timeAction?.ClearAndKeyProperty(_oldVisibilityState,
                    _animatableComponent,
                    "*MainTarget*",
                    "HumanoidMeshVisibilityState");

            return true;
        }
    }
}
