/*
 * Sets an actor profile component from a profile data value, keeping data built from the
 * component's state at construction so Undo can restore it. The command must therefore be created
 * before the component changes; Do and Redo apply the new data, and Undo applies the captured
 * data.
 */
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using System;
using System.Numerics;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using System.Security.Cryptography;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.ActorProfile
{
    public class SetActorProfileDataCommand : ICommand
    {
        private readonly ActorProfileComponent _actorProfileComponent;
        private readonly ActorProfileData _previousActorProfileData;
        private readonly ActorProfileData _newActorProfileData;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public SetActorProfileDataCommand(ActorProfileComponent actorProfile,
            ActorProfileData newActorProfileData)
        {
            _actorProfileComponent = actorProfile ?? throw new ArgumentNullException(nameof(actorProfile));
            // Built from the component as it is now, before Do runs, which is what Undo later puts
            // back.
            _previousActorProfileData = new ActorProfileData(_actorProfileComponent);
            _newActorProfileData = newActorProfileData;

            // Do and undo share one path naming the component's SetFromActorProfileData operation;
            // only the values differ, new data for do and the captured data for undo.
            doPath = undoPath = SerializedPropertyChange.BuildPath(_actorProfileComponent.TotalPath,
                "SetFromActorProfileData");
            doValues = new object[]{newActorProfileData};
            undoValues = new object[]{_previousActorProfileData};
        }

        public bool Do()
        {
            _actorProfileComponent.SetFromActorProfileData(_newActorProfileData);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _actorProfileComponent.SetFromActorProfileData(_previousActorProfileData);

            return true;
        }
    }
}
