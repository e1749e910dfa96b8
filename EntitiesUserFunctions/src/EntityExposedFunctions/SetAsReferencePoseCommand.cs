/*
 * Makes a humanoid's current pose its reference pose, and can be undone by swapping copies of the
 * old and new reference poses back in. The old reference pose is copied at construction and the
 * new one after SetAsReferencePose runs in Do. These snapshots feed undoValues and doValues and
 * are never handed to the component directly. Redo needs a prior Do, because newReferencePose is
 * only set there.
 */
using Entities;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Connection;
using Serilog;

namespace EntitiesUserFunctions.Commands.EntityExposedFunctions
{
    public class SetAsReferencePoseCommand : ICommand
    {
        private readonly HumanoidComponent humanoidComponent;

        private HumanBodyPose oldReferencePose;
        private HumanBodyPose newReferencePose;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; }

        public SetAsReferencePoseCommand(HumanoidComponent humanoidComponent)
        {
            this.humanoidComponent = humanoidComponent;

            doPath = undoPath = SerializedPropertyChange.BuildPath(humanoidComponent.TotalPath, "ReferencePose");

            oldReferencePose = new HumanBodyPose();
            // CopyFrom fills a new instance, so the snapshot is a separate object from the
            // component's current referencePose.
            oldReferencePose.CopyFrom(humanoidComponent.referencePose);
            undoValues = new object[] { oldReferencePose };
        }

        public bool Do()
        {
            if (humanoidComponent == null) return false;

            // The component updates its own reference pose first; the copy below captures the
            // result.
            humanoidComponent.SetAsReferencePose();

            newReferencePose = new HumanBodyPose();
            // A copy is taken, so later edits to referencePose do not change the pose that Redo
            // restores.
            newReferencePose.CopyFrom(humanoidComponent.referencePose);
            doValues = new object[] { newReferencePose };
            
            return true;
        }

        public bool Undo()
        {
            if (humanoidComponent == null) return false;

            // A copy of the stored instance is assigned, so later edits to referencePose do not
            // change this command's snapshot.
            HumanBodyPose restoredPose = new HumanBodyPose();
            restoredPose.CopyFrom(oldReferencePose);
            humanoidComponent.referencePose = restoredPose;
            return true;
        }

        public bool Redo()
        {
            if (humanoidComponent == null) return false;

            // Redo copies in the same way as Undo, so repeated Redo calls never hand out or alter
            // the stored new pose.
            HumanBodyPose redonePose = new HumanBodyPose();
            redonePose.CopyFrom(newReferencePose);
            humanoidComponent.referencePose = redonePose;
            return true;
        }
    }
}
