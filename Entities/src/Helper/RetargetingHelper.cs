/*
 * Relates actor entities to character entities through a RetargetedSkinSourceComponent found among
 * the actor's children. An actor is retargeted to the entity reached through that component's
 * target. The character-side queries invert this: they scan every actor in the character's world
 * and ask each one whether it points back. Their cost therefore grows with the number of actors.
 */
using Entities.Components;
using Entities.Components.Animation;
using EntityTypes.Enums;

namespace Entities.Helper
{
    public static class RetargetingHelper
    {
        public static bool IsRetargetedToCharacter(this Entity actorEntity, out Entity characterEntity)
        {
            // Convenience overload that discards the component.
            return actorEntity.IsRetargetedToCharacter(out characterEntity, out _);
        }

        public static bool IsRetargetedToCharacter(this Entity actorEntity, out Entity characterEntity, out RetargetedSkinSourceComponent retargetedSkinSourceComponent)
        {
            characterEntity = null;
            retargetedSkinSourceComponent = null;

            // Only entities typed as Actor qualify; anything else returns false with both outputs
            // null.
            if (EntityTypeHelper.GetEntityType(actorEntity) != EntityType.Actor) return false;

            if (actorEntity.TryGetComponentInChildren<RetargetedSkinSourceComponent>(out retargetedSkinSourceComponent))
                characterEntity = retargetedSkinSourceComponent.target?.component?.entity;


            // True requires both a component and a non-null entity behind its target. A component
            // with an unset target yields false, yet still comes back in the out parameter.
            return characterEntity != null && retargetedSkinSourceComponent != null;
        }

        public static bool IsRetargetedToActor(this Entity characterEntity, out Entity matchingActor)
        {
            matchingActor = null;
            // The first matching actor in the world's order wins; later actors retargeted to the
            // same character are not reported.
            foreach (Entity actorCandidate in characterEntity.world.GetActors())
            {
                if (characterEntity.IsRetargetedToActor(actorCandidate))
                {
                    matchingActor = actorCandidate;
                    return true;
                }
            }
            return false;
        }

        public static bool IsRetargetedToActor(this Entity characterEntity, out NewtonComponent newtonComponent)
        {
            newtonComponent = null;
            // False either when no actor matches or when the matching actor has no
            // NewtonComponent.
            if (characterEntity.IsRetargetedToActor(out Entity matchingActor))
                return matchingActor.TryGetComponent<NewtonComponent>(out newtonComponent);
            return false;
        }

        public static bool IsRetargetedToActor(this Entity character, Entity actor)
        {
            if(actor.IsRetargetedToCharacter(out Entity matchingCharacter))
            {
                // Compares entity references, so the actor must point at this exact character.
                return matchingCharacter == character;
            }
            return false;
        }
    }
}
