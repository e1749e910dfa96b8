/*
 * Keeps an actor profile's total height in step with a humanoid's reference pose. Execute resolves
 * the profile (the constrained component) and the humanoid (the source) from the same animatables,
 * then checks for bones, a Newton ghost component on the profile's entity and a head transform. It
 * takes the reference pose height plus one eighth of it, and re-applies the profile to the
 * skeleton only when that height differs from the stored one.
 */
namespace Entities.Animation.Constraints;

using System;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Entities.Components;

/// <summary>
/// A constraint that conforms an actor profile's height to the reference pose of a humanoid.
/// </summary>
[MessagePackObject]
public class ConformActorProfileConstraint : ComponentConstraint<ActorProfileComponent>
{
    [Key("source")]
    [ExposedProperty("Source")]
    public ConstraintComponentReference<HumanoidComponent> sourceComponent { get; set; } = new();

    [IgnoreMember]
    public override string FriendlyName => "Conform Actor Profile";

    /// <summary>
    /// Two references: the constrained actor profile and the humanoid source.
    /// </summary>
    [IgnoreMember]
    public override int componentCount => 2;

    public override void Execute (ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
    {
        var profileComponent = constrainedComponent.GetReferencedComponent(animatables);
        var humanoidComponent = sourceComponent.GetReferencedComponent(animatables);

        if (profileComponent == null || humanoidComponent == null)
        {
            return;
        }

        if (humanoidComponent.entitybones.Count == 0)
        {
            return;
        }
        
        var entity = profileComponent.entity;
        if (entity.GetComponent<NewtonComponent>()?.ghostComponent == null)
        {
            return;
        }

        var source = humanoidComponent.head.entity?.transform;

        if (source == null)
        {
            return;
        }

        if (humanoidComponent.referencePose.TotalHeight <= 0)
        {
            // A non-positive height means it was never computed, so it is recalculated before use.
            humanoidComponent.referencePose.RecalculateTotalHeight(humanoidComponent);
        }

        float totalHeight = humanoidComponent.referencePose.TotalHeight;

        // The stored height is one eighth above the pose height; for example, a pose height of 1.6
        // becomes 1.6 + 0.2 = 1.8.
        float addedHeight = totalHeight / 8.0f;
        totalHeight += addedHeight;

        // An unchanged height returns early, so Init and ApplyProfileToSkeleton run only when the
        // value actually changes.
        if (profileComponent.totalHeight == totalHeight)
        {
            return;
        }

        profileComponent.totalHeight = totalHeight;
        
        profileComponent.Init();
        profileComponent.ApplyProfileToSkeleton();
    }
}
