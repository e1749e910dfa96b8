/*
 * Delegate for an actor whose animatable target changes from one component to another.
 */
using Entities.Character;
using Entities.Components;
using Entities.Components.Animation;

namespace StudioRuntimes
{
    public delegate void ActorSkinUpdated(NewtonComponent actor,AnimatableComponent previousTarget, AnimatableComponent newTarget);
}
