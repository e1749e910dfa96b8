/*
 * Builds a new time-action layer holding one constraint between a target component and a source
 * component, and adds that layer to a clip. Do registers each animatable on the layer's action
 * under a key. It fills the constraint's target slot 0 and source slot 1 with component paths
 * relative to those animatables. It then reports the new layer as its do value under the clip's
 * layers path. Redo and Undo do nothing and return false.
 */
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using Entities.ExposedDetails;
using System;

namespace EntitiesUserFunctions.Commands
{
    public class AddConstraintToSelectedEntityCommand : ICommand
    {
        private readonly AnimatableComponent targetAnimatable;
        private readonly Entities.Components.EntityComponent targetComponent;
        private readonly AnimatableComponent sourceAnimatable;
        private readonly Entities.Components.EntityComponent sourceComponent;
        private readonly Type type;
        private readonly BaseClip clip;

        public AddConstraintToSelectedEntityCommand(
            BaseClip clip,
            Type type,
            AnimatableComponent targetAnimatable,
            Entities.Components.EntityComponent targetComponent,
            AnimatableComponent sourceAnimatable,
            Entities.Components.EntityComponent sourceComponent)
        {
            this.clip = clip;
            this.targetAnimatable = targetAnimatable;
            this.targetComponent = targetComponent;
            this.sourceAnimatable = sourceAnimatable;
            this.sourceComponent = sourceComponent;
            this.type = type;
            // The path is the clip's layers property with an add suffix. Only doPath is set, so
            // undoPath stays null.
            this.doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers") + "#Add";
        }

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; set; }
        public object[] undoValues { get; }
        public bool Do()
        {
            string targetAnimatableKey = "";
            string sourceAnimatableKey = "";
            TimeActionInstanceLayer layer = new TimeActionInstanceLayer(type.Name + " Layer");
            // The new layer shares the clip's main target, which is why an animatable equal to
            // that target gets the main-target key instead of a reference entry.
            layer.mainTarget.component = clip.mainTarget.component;
            TimeAction action = layer.action as TimeAction;

            if (clip.mainTarget.component == targetAnimatable)
            {
                // The fixed main-target key points the constraint at the clip's main target
                // without adding a reference.
                targetAnimatableKey = "*MainTarget*";
            }
            else
            {
                // Other animatables are keyed by their entity name. The reference is first added
                // with no component, then the layer entry with that key is found and pointed at
                // the animatable.
                targetAnimatableKey = targetAnimatable.entity.name;
                action.AddReference(targetAnimatableKey, null);
                layer.animatables.Find(x => x.key == targetAnimatableKey).target.component = targetAnimatable;
            }
            if (clip.mainTarget.component == sourceAnimatable)
            {
                sourceAnimatableKey = "*MainTarget*";
            }
            else
            {
                sourceAnimatableKey = sourceAnimatable.entity.name;
                action.AddReference(sourceAnimatableKey, null);
                layer.animatables.Find(x => x.key == sourceAnimatableKey).target.component = sourceAnimatable;
            }
            BaseConstraint constraint = Activator.CreateInstance(type) as BaseConstraint;
            // The constraint is added to the action before its slots are filled: slot 1 takes the
            // source and slot 0 the target.
            action.AddConstraint(constraint);
            constraint.SetComponentReference(1, sourceAnimatable.GetPathForComponent(sourceComponent), sourceAnimatableKey);
            constraint.SetComponentReference(0, targetAnimatable.GetPathForComponent(targetComponent), targetAnimatableKey);
            clip.AddLayer(layer);
            // The layer becomes the do value, so listeners of the applied change receive it.
            // Returning true lets the manager raise that change.
            doValues = new TimeActionInstanceLayer[] { layer };
            return true;
        }
        public bool Redo()
        {
            return false;
        }
        public bool Undo()
        {
            return false;
        }
    }
}
