/*
 * Resets a humanoid to its reference pose and keeps a snapshot of the earlier pose so Undo can put
 * it back. Do takes a fresh snapshot each time it runs and records it, along with the reference
 * pose, as the value arrays. Redo only restores the reference pose, so Undo keeps applying the
 * snapshot from the last Do.
 */
using System;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class RestoreToReferencePoseCommand : ICommand
    {
        private readonly HumanoidComponent component;
        
        private HumanBodyPose currentPose;

        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }

        public RestoreToReferencePoseCommand(HumanoidComponent component)
        {
            this.component = component ?? throw new ArgumentNullException(nameof(component));
            // The path is named after ApplyPose, the call Undo uses to put the saved pose back.
            doPath = undoPath = SerializedPropertyChange.BuildPath(component.TotalPath, nameof(HumanoidComponent.ApplyPose));
        }

        public bool Do()
        {
            // The snapshot must be taken before RestoreToReferencePose; in the other order it
            // would capture the reference pose, and Undo would not bring back the earlier pose.
            currentPose = new HumanBodyPose();
            currentPose.InitializeFromHumanoid(component);
            undoValues = new object[] { currentPose };

            component.RestoreToReferencePose();
            doValues = new object[] { component.referencePose };
            return true;
        }

        public bool Redo()
        {
            component.RestoreToReferencePose();
            return true;
        }

        public bool Undo()
        {
            // Undo applies the stored snapshot; it requires a prior Do, since currentPose is only
            // assigned there.
            component.ApplyPose(currentPose);
            return true;
        }
    }
}
