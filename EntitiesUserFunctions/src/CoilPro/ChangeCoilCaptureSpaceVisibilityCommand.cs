/*
 * Toggles whether a CoilPro component's capture space is shown, and keys that change into each
 * CoilPro time action the constructor finds so it is recorded on the timeline. The constructor
 * gathers those actions once. With an active clip, it takes one action per actor clip that has a
 * CoilPro layer. Without an active clip, it takes the world's live CoilPro action. Do sets the
 * flag, then has each action clear and key the property, collecting serialized new and old values
 * that become doValues and undoValues. Undo restores the old flag and re-keys the same actions
 * without collecting values.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Components.LiveInput;
using Entities.Persistence;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class ChangeCoilCaptureSpaceVisibilityCommand : ICommand
    {
        private readonly CoilProComponent _coilProComponent;
        private readonly bool _newState;
        private readonly bool _oldState;
        private readonly TimeAction[] _coilActions;
        
        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }

        public ChangeCoilCaptureSpaceVisibilityCommand(CoilProComponent coilProLiveComponent, bool newState)
        {
            _coilProComponent = coilProLiveComponent;
            _newState = newState;
            // The old state is captured at construction, so Undo always returns to the value from
            // before this command, even after several Redo calls.
            _oldState = coilProLiveComponent.IsCaptureSpaceVisible;
            
            var world = (World) _coilProComponent.entity.world;
            var actions = new List<TimeAction>();

            // With an active clip, actor clips without a CoilPro layer are skipped, so the array
            // may end up empty; Do and Undo then only set the flag, and doValues and undoValues
            // come out empty.
            if (world.activeClip != null)
            {
                foreach (var clip in world.activeClip.GetClips())
                {
                    if (clip is ActorClip actorClip && actorClip.HasCoilProLayer())
                    {
                        actions.Add(actorClip.GetCoilProLayer().timeAction);
                    }
                }
            }
            else
            {
                var timeAction = world.GetCoilProLiveAction();
                // If there is no active clip and no live action, construction fails rather than
                // producing a command with nothing to key.
                if (timeAction == null) throw new Exception("CoilPro LiveAction is empty!");
                actions.Add(timeAction);
            }

            _coilActions = actions.ToArray();

            // The path is a fixed constant shared by do and undo; the actual property changes
            // travel in the value arrays that Do fills.
            doPath = "MultiplePropertiesPrefix";
            undoPath = doPath;
        }

        public bool Do()
        {
            _coilProComponent.IsCaptureSpaceVisible = _newState;
            
            var serializedValues = new List<object>();
            var serializedOldValues = new List<object>();

            foreach (var action in _coilActions)
            {
                // Every action appends to the same two lists, so with two matching actor clips
                // doValues holds the first clip's entries followed by the second's.
                action.ClearAndKeyProperty(_newState, _coilProComponent, "*CoilPro*", nameof(CoilProComponent.IsCaptureSpaceVisible), serializedValues, serializedOldValues, true);
            }

            doValues = serializedValues.ToArray();
            undoValues = serializedOldValues.ToArray();
            
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _coilProComponent.IsCaptureSpaceVisible = _oldState;

            // Null lists are passed here, so Undo leaves doValues and undoValues as the last Do
            // built them.
            foreach (var action in _coilActions)
            {
                action.ClearAndKeyProperty(_oldState, _coilProComponent, "*CoilPro*", nameof(CoilProComponent.IsCaptureSpaceVisible), null, null, true);
            }

            return true;
        }
    }
}
