/*
 * Sets an animatable entity's visibility state and, when a CoilPro time action is available, also
 * keys that change on the action. The constructor picks the action. If a clip is active, it takes
 * the CoilPro layer of the entity's actor clip; otherwise it takes the world's live CoilPro
 * action. Either choice may be null. With an action, the path is a fixed constant and Do fills the
 * value arrays from what keying serializes. Without one, the path targets the
 * entityVisibilityState property directly, and the arrays hold the new and old states from
 * construction onward.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Components.Animation;
using Entities.ExposedDetails;
using Entities.Helper.Enums;
using Entities.Persistence;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class ChangeCoilProVisibilityCommand : ICommand
    {
        private readonly AnimatableComponent _animatableComponent;
        private readonly TimeAction _coilProAction;
        private readonly EntityVisibilityState _oldEntityVisibilityState;
        private readonly EntityVisibilityState _entityVisibilityState;
        
        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }

        public ChangeCoilProVisibilityCommand(AnimatableComponent animatableComponentToChange, EntityVisibilityState entityVisibilityState)
        {
            _entityVisibilityState = entityVisibilityState;

            // A null component throws here, before its entity or world is read.
            _animatableComponent = animatableComponentToChange ?? throw new ArgumentNullException("Animatable component is missing for coil visibility command");
            // Captured before any change; Undo restores this state in both modes.
            _oldEntityVisibilityState = _animatableComponent.entityVisibilityState;

            var world = (World) _animatableComponent.entity.world;
            if (world.TryGetActiveClip(out var clipPlayer))
            {
                var actorClip = world.GetActorClip(clipPlayer, _animatableComponent, out _, out _);
                // If the actor clip has no CoilPro layer, the null-conditional leaves the action
                // null, and the command falls back to the plain property path.
                _coilProAction = actorClip.GetCoilProLayer()?.timeAction;
            }
            else 
            {
                _coilProAction = world.GetCoilProLiveAction();
            }

            // The presence of an action decides how the change is serialized: as keyed entries
            // filled in by Do, or as a direct property value set here.
            if (_coilProAction != null)
            {
                undoPath = doPath = "MultiplePropertiesPrefix";
            }
            else
            {
                undoPath = doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, nameof(AnimatableComponent.entityVisibilityState));
                doValues = new object[] { _entityVisibilityState };
                undoValues = new object[] { _oldEntityVisibilityState };
            }
        }

        public bool Do()
        {
            // The component's state is set in both modes; keying is an extra step that happens
            // only when there is an action.
            _animatableComponent.SetEntityVisibilityState(_entityVisibilityState);

            if (_coilProAction != null)
            {
                var serializedValues = new List<object>();
                var serializedOldValues = new List<object>();
                // The arrays are rebuilt on each Do, so after Redo they reflect the latest keying.
                _coilProAction.ClearAndKeyProperty(_entityVisibilityState, _animatableComponent, "*CoilPro*", nameof(AnimatableComponent.entityVisibilityState), serializedValues, serializedOldValues, true);
                doValues = serializedValues.ToArray();
                undoValues = serializedOldValues.ToArray();
            }

            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _animatableComponent.SetEntityVisibilityState(_oldEntityVisibilityState);
            // Without an action, Undo only resets the component. With one, the re-key passes null
            // lists, so the arrays built by Do are kept.
            _coilProAction?.ClearAndKeyProperty(_oldEntityVisibilityState, _animatableComponent, "*CoilPro*", nameof(AnimatableComponent.entityVisibilityState), null, null, true);
            return true;
        }
    }
}
