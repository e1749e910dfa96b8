/*
 * Sets an entity's visibility state and, when the entity belongs to an actor clip, clears the
 * visibility curve and keys it on that clip's root layer. Do builds paired do and undo lists of
 * property path followed by a value array, which AddRootLayerIfNotExist and ClearAndKeyProperty
 * extend with their own bundled entries. Undo puts back the state captured in the constructor and
 * keys it again on the same time action.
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
    public class ChangeEntityVisibilityCommand : ICommand
    {

        private readonly AnimatableComponent _animatableComponent;
        private readonly IActorClip _actorClip;
        private readonly EntityVisibilityState _oldEntityVisibilityState;
        private readonly EntityVisibilityState _entityVisibilityState;

        private TimeAction _timeAction;

        public string doPath { get; }
        public string undoPath { get; }

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public ChangeEntityVisibilityCommand(AnimatableComponent animatableComponent, EntityVisibilityState entityVisibilityState)
        {
            _entityVisibilityState = entityVisibilityState;
            _animatableComponent = animatableComponent ?? throw new ArgumentNullException(nameof(animatableComponent));
            // Captured at construction, not in Do, so Undo restores whatever the state was when
            // the command was built.
            _oldEntityVisibilityState = _animatableComponent.entityVisibilityState;
            doPath = undoPath = "MultiplePropertiesPrefix";
            // If no actor clip is found, _actorClip stays null and Do only changes the component's
            // state.
            WorldHelper.TryGetActorClip(_animatableComponent.entity, out _actorClip);
        }

        public bool Do()
        {
            _animatableComponent.SetEntityVisibilityState(_entityVisibilityState);

            // These local lists shadow the properties of the same name until they are copied into
            // them at the end.
            List<object> doValues = new List<object>();
            List<object> undoValues = new List<object>();

            doValues.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, "entityVisibilityState"));
            doValues.Add(new object[] { _entityVisibilityState });

            undoValues.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, "entityVisibilityState"));
            undoValues.Add(new object[] { _oldEntityVisibilityState });
            
            if (_actorClip != null)
            {
                // The lists are passed so that creating the root layer is recorded with the rest
                // of this command's changes.
                BaseLayer rootLayer = _actorClip.AddRootLayerIfNotExist(doValues, undoValues);
                _timeAction = (TimeAction)rootLayer.action;
                _timeAction.ClearAndKeyProperty(_entityVisibilityState,
                    _animatableComponent,
                    "*MainTarget*",
                    "entityVisibilityState", 
                    bundledCommands: doValues,
                    undoBundledCommands: undoValues);
            }

            this.doValues = doValues.ToArray();
            this.undoValues = undoValues.ToArray();

            return true;
        }

        public bool Redo() => Do();

        public bool Undo()
        {
            _animatableComponent.SetEntityVisibilityState(_oldEntityVisibilityState);

            // _timeAction is null if Do never ran or the entity had no actor clip, and then only
            // the state is restored; no bundled lists are passed here.
            _timeAction
                ?.ClearAndKeyProperty(_oldEntityVisibilityState,
                    _animatableComponent,
                    "*MainTarget*",
                    "entityVisibilityState");

            return true;
        }
    }
}
