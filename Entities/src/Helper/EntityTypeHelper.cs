/*
 * Classifies entities by the components found on them and links character entities to their source
 * actors. GetEntityType runs a fixed sequence of component checks on root entities. The visibility
 * helpers read the root's AnimatableComponent and push its state to handlers in the hierarchy.
 */
using System.Collections.Generic;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Enumerators;

using LiveInputEntityType = EntityTypes.Enums.EntityType;

namespace Entities.Helper
{
    public static class EntityTypeHelper
    {
        /// <summary>
        /// Non-root entities are always Floating. For roots the checks run in order, so the first
        /// match wins: an actor that also has ImportedCharacterComponent is Actor, and a root
        /// matching none of the checks is Floating.
        /// </summary>
        public static LiveInputEntityType GetEntityType(this Entity entity)
        {
            if (!entity.IsRoot())
                return LiveInputEntityType.Floating;

            if (IsActor(entity))
                return LiveInputEntityType.Actor;

            if (IsCharacter(entity))
                return LiveInputEntityType.Character;

            if (IsUnpairedLiveInput(entity))
                return LiveInputEntityType.UnpairedLiveInput;

            if (IsCoilPro(entity))
                return LiveInputEntityType.CoilPro;

            return LiveInputEntityType.Floating;
        }

        /// <summary>
        /// Needs a NewtonComponent that is not an unpaired live-input ghost, plus an
        /// ActorProfileComponent. An entity with a ghost Newton fails this check and falls through
        /// to the later ones.
        /// </summary>
        private static bool IsActor(this Entity entity)
        {
            return
                entity.TryGetComponent(out NewtonComponent newton)
                && !newton.IsUnpairedLiveInputGhost()
                && entity.TryGetComponent(out ActorProfileComponent _);
        }


        private static bool IsUnpairedLiveInput(this Entity entity)
        {
            return entity.TryGetComponent(out NewtonComponent newton) && newton.IsUnpairedLiveInputGhost();
        }

        private static bool IsCharacter(this Entity entity)
        {
            return entity.TryGetComponent(out ImportedCharacterComponent _);
        }

        private static bool IsCoilPro(this Entity entity)
        {
            return entity.TryGetComponent(out CoilProComponent _);
        }

        /// <summary>
        /// Returns the first entity whose root has a RetargetedSkinSourceComponent targeting the
        /// character root's AnimatableComponent, compared by reference. Returns null when no entity
        /// matches.
        /// </summary>
        public static Entity GetSourceActor(this Entity characterEntity, IEnumerable<Entity> entities)
        {
            var animatableComponent = characterEntity.root.GetComponent<AnimatableComponent>();
            foreach (var entity in entities)
            {
                if (entity.root.TryGetComponent(out RetargetedSkinSourceComponent retargetedSkin) && retargetedSkin.target.component == animatableComponent)
                {
                    return entity;
                }
            }

            return null;
            
        }

        public static bool IsVisible(this Entity entity)
        {
            // An entity whose root lacks AnimatableComponent counts as not visible.
            return entity.root.TryGetComponent(out AnimatableComponent animComp) && animComp.IsVisible;
        }

        /// <summary>
        /// Does nothing when the root has no AnimatableComponent. Otherwise, each entity yielded by
        /// AllEntitiesInHierarchyEnumerable that has an IVisibilityStateHandler receives the root's
        /// entityVisibilityState.
        /// </summary>
        public static void PropagateVisibilityChangeToChildren(this Entity entity)
        {
            if (!entity.root.TryGetComponent(out AnimatableComponent animatableComponent))
                return;

            foreach (Entity childEntity in new AllEntitiesInHierarchyEnumerable(entity))
            {
                if (childEntity.TryGetComponentWithInterface(out IVisibilityStateHandler visibilityStateHandler))
                {
                    visibilityStateHandler.OnEntityVisibilityStateChange(animatableComponent.entityVisibilityState);
                }
            }
        }
    }
}
