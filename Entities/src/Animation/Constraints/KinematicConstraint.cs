/*
 * Defines a MessagePack-serialized constraint over a list of transform components. Its execute
 * step walks the constrained entries by index and resolves each one against the supplied
 * animatables. It skips any entry whose reference cannot be fetched or whose target is not a
 * TransformComponent.
 */
using Entities.Components;
using System;
using MessagePack;


namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public class KinematicConstraint : MultiComponentConstraint<TransformComponent>
    {
        /// <summary>
        /// <inheritdoc cref="ConstraintComponentBase.FriendlyName"/>
        /// </summary>
        [IgnoreMember]
        public override string FriendlyName => "Kinematic";

        /// <summary>
        /// <inheritdoc cref="ConstraintComponentBase.componentCount"/>
        /// </summary>
        [IgnoreMember]
        public override int componentCount => constrainedComponents.Count;



        /// <summary>
        /// <inheritdoc cref="ConstraintComponentBase"/>
        /// </summary>
        /// <param name="animatables">List of potential entities the component can be found in</param>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            for (int i = 0; i < componentCount; i++)
            {
                IConstraintComponentReference constraintComponentReference;
                // An index that yields no reference is skipped rather than aborting the whole
                // pass.
                if (!TryGetConstraintComponentReferenceByIndex(i, out constraintComponentReference))
                    continue;

                // The as-cast gives null both when nothing is found and when the found component
                // is not a TransformComponent, and the next check covers both cases.
                var tc = constraintComponentReference.GetReferencedEntityComponent(animatables) as TransformComponent;
                if (tc is null)
                    continue;
            }
        }
      

    }
}
