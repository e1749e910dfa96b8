/*
 * Helpers that link actor and character entities for retargeting in a studio scene. Retarget and
 * detach check the entity types, then ask the scene to add or remove a custom retargeting from the
 * actor's NewtonComponent to the character's AnimatableComponent. The two option builders return
 * one RetargetingOptions per candidate, each with a deferred action and an availability flag, for
 * the caller to invoke or show. The other methods reach the RetargetedSkinConfigurationsComponent
 * on the target entity of a skin source, read toggles from it, and route toggle changes and float
 * handle requests through the scene.
 */
using System;
using System.Collections.Generic;

using Entities;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using Entities.Persistence.IWorld;

using EntityTypes.Enums;

using StudioRuntimes.TransformHandles;

namespace StudioRuntimes.Utilities
{
    public static class StudioRetargetingHelper
    {
        /// <summary>
        /// Chooses which float configuration value a handle edits; it is passed to the scene by
        /// GetRetargetingConfigurationFloatHandle.
        /// </summary>
        public enum RetargetingConfigurationFloats
        {
            SHOULDER_HEIGHT,
            SHOULDER_SHIFT,
            NECK_SHIFT,
            ARM_SPREAD,
            ARM_PREROLL,
        }

        /// <summary>
        /// Each value maps to one boolean on the configurations object in
        /// GetRetargetingConfigurationToggleState.
        /// </summary>
        public enum RetargetingConfigurationToggles
        {
            MIRROR_MESH,
            ROLL_EXTRACTION,
            AIM_FOR_THUMB,
            SHOULDER_ADJUSTMENTS,
            NECK_ADJUSTMENTS,
            ARM_ADJUSTMENTS
        }

        public static void RetargetActorToCharacter(this IStudioScene scene, Entity actorEntity, Entity characterEntity)
        {
            if (actorEntity.GetEntityType() != EntityType.ACTOR) throw new InvalidOperationException($"Entity {actorEntity.name} is not an Actor entity");
            if (characterEntity.GetEntityType() != EntityType.CHARACTER) throw new InvalidOperationException($"Entity {characterEntity.name} is not a Character entity");

            // The AnimatableComponent may sit on a child of the character, so the search includes
            // children.
            AnimatableComponent retargetingTargetAnimatableComponent = characterEntity.GetComponentInChildren<AnimatableComponent>();
            scene.AddCustomCharacterRetargeting(actorEntity.GetComponent<NewtonComponent>(), retargetingTargetAnimatableComponent);
        }

        public static void DetachActorFromCharacter(this IStudioScene scene, Entity actorEntity)
        {
            if (actorEntity.GetEntityType() != EntityType.ACTOR) throw new InvalidOperationException($"Entity {actorEntity.name} is not an Actor entity");
            // Detaching needs an existing retarget, so a second detach of the same actor throws.
            if (!actorEntity.IsRetargetedToCharacter(out _)) throw new InvalidOperationException($"Actor {actorEntity.name} is not retargeted to a Character");

            scene.RemoveCustomCharacterRetargeting(actorEntity.GetComponent<NewtonComponent>());
        }

        /// <summary>
        /// One target the user can pick: its display name, the action to run, and whether the
        /// option is offered as available.
        /// </summary>
        public struct RetargetingOptions
        {
            public string TargetName;
            public Action RetargetingAction;
            public bool IsAvailable;
        }


        public static List<RetargetingOptions> GetRetargetingActionsForActor(this IStudioScene scene, Entity actorEntity)
        {
            // This function returns a list of actions to retarget a given actor entity to the character entities in the scene.
            // It is up to the caller to determine what to do with the given list (e.g. invoke the actions or instantiate button UI data for each option)

            if (actorEntity.GetEntityType() != EntityType.ACTOR) throw new InvalidOperationException($"Entity {actorEntity.name} is not an Actor entity");

            bool isActorRetargeted = actorEntity.IsRetargetedToCharacter(out Entity retargetedCharacter);
            List<RetargetingOptions> retargetingActions = new List<RetargetingOptions>();

            foreach (Entity character in scene.world.GetCharacters())
            {
                // isAlreadyRetargeted is fixed when the list is built, so each action's choice
                // between detaching and retargeting reflects the state at that moment, not when
                // the action runs.
                bool isAlreadyRetargeted = isActorRetargeted && (retargetedCharacter == character);

                retargetingActions.Add
                (new RetargetingOptions()
                    {
                        TargetName = character.name,
                        RetargetingAction = () =>
                        {
                            // For the character that is already retargeted, the action detaches
                            // instead of retargeting, although that option is marked as
                            // unavailable.
                            if (isAlreadyRetargeted) scene.DetachActorFromCharacter(actorEntity);
                            else scene.RetargetActorToCharacter(actorEntity, character);
                        },
                        IsAvailable = !isAlreadyRetargeted
                    }
                );
            }

            return retargetingActions;
        }

        public static List<RetargetingOptions> GetRetargetingActionsForCharacter(this IStudioScene scene, Entity characterEntity, out Entity currentRetargetedActor)
        {
            // This returns a list of actions.
            // Just like the other function above - it is up to you to do soemthing with the data

            if (characterEntity.GetEntityType() != EntityType.CHARACTER) throw new InvalidOperationException($"Entity {characterEntity.name} is not a Character entity");

            List<RetargetingOptions> retargetingActions = new List<RetargetingOptions>();
            currentRetargetedActor = null;

            foreach (Entity actor in scene.world.GetActors())
            {
                // Skip actors that are not referenced by the active clip
                if (scene.world.TryGetActiveClip(out IClipPlayer clipPlayer) && !clipPlayer.IsEntityWithGuidInClip(actor.guid)) continue;

                // If several actors are retargeted to this character, the last one found is
                // reported. IsAvailable below is false only for the actor just recorded, because
                // earlier actors were compared while this was still null or another actor.
                if (characterEntity.IsRetargetedToActor(actor)) currentRetargetedActor = actor; // Remember which actor (if any) is retargeted to this character

                retargetingActions.Add
                (new RetargetingOptions()
                    {
                        TargetName = actor.name,
                        RetargetingAction = () =>
                        {
                            // These actions only add retargeting and never detach, unlike those
                            // from the actor-side builder.
                            AnimatableComponent retargetingTargetAnimatableComponent = characterEntity.GetComponentInChildren<AnimatableComponent>();
                            scene.AddCustomCharacterRetargeting(actor.GetComponent<NewtonComponent>(), retargetingTargetAnimatableComponent);
                        },
                        IsAvailable = currentRetargetedActor != actor
                    }
                );
            }
            return retargetingActions;
        }

        public static RetargetedSkinConfigurationsComponent GetRetargetingComponent(this RetargetedSkinSourceComponent retargetedSkinSourceComponent)
        {
            // The configurations live on the entity that owns the skin source's target component,
            // not on the source itself; if that component is missing, this throws.
            RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent = retargetedSkinSourceComponent.target.component.entity.GetComponent<RetargetedSkinConfigurationsComponent>();

            if (retargetedSkinConfigurationsComponent == null) throw new InvalidOperationException(
                $"the retarget character doesnt have a {typeof(RetargetedSkinConfigurationsComponent)} component");

            return retargetedSkinConfigurationsComponent;
        }

        public static bool GetRetargetingConfigurationToggleState(this RetargetedSkinSourceComponent retargetedSkinSourceComponent, RetargetingConfigurationToggles toggle)
        {
            // Throws through GetRetargetingComponent when the target entity has no configurations
            // component; a toggle not listed below throws NotImplementedException.
            var configs = retargetedSkinSourceComponent.GetRetargetingComponent().configurations;

            return toggle switch
            {
                RetargetingConfigurationToggles.MIRROR_MESH => configs.Mirror,
                RetargetingConfigurationToggles.ROLL_EXTRACTION => configs.UseRollExtraction,
                RetargetingConfigurationToggles.AIM_FOR_THUMB => configs.UseAimForThumb,
                RetargetingConfigurationToggles.SHOULDER_ADJUSTMENTS => configs.ApplyShoulderAdjustments,
                RetargetingConfigurationToggles.NECK_ADJUSTMENTS => configs.ApplyNeckAdjustments,
                RetargetingConfigurationToggles.ARM_ADJUSTMENTS => configs.ApplyArmAdjustments,
                _ => throw new NotImplementedException(toggle.ToString())
            };
        }

        /// <summary>
        /// Changes go through the scene instead of writing to the configurations directly; the
        /// component lookup runs first and throws if the component is missing.
        /// </summary>
        public static void SetRetargetingConfigurationToggleState(this RetargetedSkinSourceComponent retargetedSkinSourceComponent, IStudioScene scene, RetargetingConfigurationToggles type, bool state)
            => scene.ChangeRetargetingConfigurationToggleState(retargetedSkinSourceComponent.GetRetargetingComponent(), type, state);

        public static IFloatChangeHandle GetRetargetingConfigurationFloatHandle(this RetargetedSkinSourceComponent retargetedSkinSourceComponent, IStudioScene scene, RetargetingConfigurationFloats type)
            => scene.RequestHandleForRetargetingConfigurationFloatValue(retargetedSkinSourceComponent.GetRetargetingComponent(), type);
    }
}
