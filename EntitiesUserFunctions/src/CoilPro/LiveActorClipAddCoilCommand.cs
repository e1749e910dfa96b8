/*
 * Attaches a CoilPro emitter and its live action to a live actor clip and creates the clip's
 * CoilPro layer. Undo clears the references and removes the layer again. Each direction gathers
 * the serialized changes from the clip calls into a fresh list under a fixed shared path: Do fills
 * doValues and Undo fills undoValues.
 */
using System.Collections.Generic;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Components.LiveInput;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class LiveActorClipAddCoilCommand : ICommand
    {
        private readonly LiveActorClip _liveActorClip;
        private readonly CoilProComponent _emitter;
        private readonly CoilProLiveAction _coilProLiveAction;

        public string doPath => "MultiplePropertiesPrefix";

        public string undoPath => "MultiplePropertiesPrefix";

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }

        public LiveActorClipAddCoilCommand(LiveActorClip liveActorClip, Entity coilRootEntity, BaseLiveAction coilLiveAction)
        {
            _liveActorClip = liveActorClip;
            // GetComponent runs only here, so the emitter is fixed when the command is built and
            // every later Do reuses it.
            _emitter = coilRootEntity.GetComponent<CoilProComponent>();
            // The explicit cast throws InvalidCastException if coilLiveAction is a different
            // BaseLiveAction type.
            _coilProLiveAction = (CoilProLiveAction) coilLiveAction;
        }

        public bool Do()
        {
            var serializedValues = new List<object>();

            // References are set before the layer is created, and Undo reverses this by clearing
            // references before removing the layer; both calls write to one list, so the array
            // keeps that order.
            _liveActorClip.SetCoilProReferences(_emitter, _coilProLiveAction, serializedValues);
            _liveActorClip.CreateCoilProLayer(serializedValues);
            
            doValues = serializedValues.ToArray();
            
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            var serializedValues = new List<object>();

            _liveActorClip.SetCoilProReferences(null, null, serializedValues);
            _liveActorClip.RemoveCoilProLayer(serializedValues);
            
            // Undo writes to undoValues, so after Undo it holds the removal changes.
            undoValues = serializedValues.ToArray();
            
            return true;
        }
    }
}
