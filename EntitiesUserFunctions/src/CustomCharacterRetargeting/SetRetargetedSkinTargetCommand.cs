/*
 * Points a retargeted skin source at a new animatable target, or at none, and Undo points it back.
 * The current target is read at construction. Both targets are serialized as component guids, and
 * a missing target becomes a one-element array holding null.
 */
using System;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.Persistence;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class SetRetargetedSkinTargetCommand : ICommand
    {
        private readonly RetargetedSkinSourceComponent source;
        private readonly AnimatableComponent target;
        
        private AnimatableComponent existingTarget;

        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }

        public SetRetargetedSkinTargetCommand(RetargetedSkinSourceComponent source, AnimatableComponent target)
        {
            // Only the source is required; target may be null, which clears the source's target.
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            this.target = target;
            existingTarget = source.target.component;

            doPath = undoPath = SerializedPropertyChange.BuildPath(source.TotalPath, "set-target");
            // new object[1] is { null }, so doValues always has one element whether or not there
            // is a target.
            doValues = target == null ? new object[1] : new object[] { new World.ComponentGuid(target.guid) };
            // The previous target is serialized the same way, so undoing to an empty target also
            // yields a single null value.
            undoValues = existingTarget == null ? new object[1] : new object[] { new World.ComponentGuid(existingTarget.guid) };
        }

        public bool Do()
        {
            source.SetTarget(target);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // Undo hands back the component reference read at construction, not one looked up by
            // guid.
            source.SetTarget(existingTarget);
            return true;
        }
    }
}
