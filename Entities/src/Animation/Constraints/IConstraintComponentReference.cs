using System;
using Entities.Components;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// A constraint's reference to a component, held as the key of an animatable and the path of the
    /// component under it.
    /// </summary>
    public interface IConstraintComponentReference
    {
        string animatableKey { get; set; }
        string componentPath { get; set; }
        string FriendlyName { get; }
        Type GetComponentReferenceType();
        void SetPath(string animatableKey, string componentPath);
        EntityComponent GetReferencedEntityComponent(ReadOnlySpan<BaseAnimatableReference> animatables);
        object Copy();
    }
}
