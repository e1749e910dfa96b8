/*
 * Chooses, per entity type, which transform handle an entity gets for moving, rotating or scaling,
 * or why none is available. TryRequestTransformHandle dispatches on the transform type to one of
 * three per-kind methods. Each of these clears both outputs, reads the entity type once, builds a
 * handle in a switch, and reports success purely as handle != null. Every handle built gets the
 * caller's command stack and the entity's transform. Blocked cases set a reason and leave the
 * handle null, while unmatched entity types leave both outputs null.
 */
using Entities;
using Entities.Helper;
using EntityMathematics;
using System;
using System.Numerics;
using EntityTypes.Enums;
using Entities.Components.LiveInput;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using EntitiesUserFunctions.Commands.Transform;
using StudioRuntimes.TransformHandles.Scale;
using StudioRuntimes.TransformHandles.Rotation;
using StudioRuntimes.TransformHandles.Position;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;

namespace StudioRuntimes.TransformHandles
{
    /// <summary>
    /// Provides correct implementation for entity transformation handles depending on the entity type.
    /// </summary>
    public static class TransformHandleFactory
    {
        /// <summary>
        /// Per-axis scale bounds. For example, (0.05, 3, 20) clamps to (0.1, 3, 10).
        /// </summary>
        public static readonly Vector3 MIN_TRANSFORM_SCALE = new Vector3(0.1f);
        /// <summary>
        /// Both bounds are uniform, so one float sets all three axes of each vector.
        /// </summary>
        public static readonly Vector3 MAX_TRANSFORM_SCALE = new Vector3(10f);

        /// <summary>
        /// Unknown transform types throw. An entity type with no matching case returns false, with
        /// a null reason.
        /// </summary>
        public static bool TryRequestTransformHandle(this Entity entity, TransformType type, IStudioCommandStack commandStack, out ITransformHandle handle, out string unavailableReason)
            => type switch
            {
                TransformType.Position => entity.TryRequestPositionHandle(commandStack, out handle, out unavailableReason),
                TransformType.Rotation => entity.TryRequestRotationHandle(commandStack, out handle, out unavailableReason),
                TransformType.Scale => entity.TryRequestScaleHandle(commandStack, out handle, out unavailableReason),
                _ => throw new NotImplementedException(type.ToString()),
            };

        public static bool TryRequestPositionHandle(this Entity entity, IStudioCommandStack commandStack, out ITransformHandle handle, out string unavailableReason)
        {
            // Clearing both outputs first means any path that sets nothing, including an unmatched
            // entity type, returns false with a null reason.
            handle = null;
            unavailableReason = null;

            var entityType = entity.GetEntityType();

            switch (entityType)
            {
                // The Coil Pro check runs before the clip lookup, so a Coil Pro-driven actor is
                // refused even while a clip that includes it is active.
                case EntityType.DrivenActor:
                    // A Coil Pro attached to the actor blocks moving it. Here the factory yields
                    // no handle, only a reason.
                    if (CoilProHelper.IsCoilProAttached(entity.GetComponent<NewtonComponent>(), out CoilProComponent _))
                    {
                        unavailableReason = "Cannot move a Coil Pro-driven Actor.";
                        // Breaking here leaves the handle null, so the method returns false with
                        // only the reason set.
                        break;
                    }
                    // When a clip with this actor is active, the move goes to the clip's root
                    // offset and not only to the transform.
                    if (entity.world.TryGetActiveClip(out IClipPlayer clipPlayer) && clipPlayer.TryGetClipWithTargetEntity(entity, out ActorClip activeActorClip))
                    {
                        // Both conditions must hold. An active clip that has no ActorClip
                        // targeting this actor falls through to the plain transform handle.
                        handle = new ActorRootOffsetPositionHandle(commandStack, entity.transform, activeActorClip);
                    }
                    else
                        handle = new TransformPositionHandle<TransformPositionCommand>(commandStack, entity.transform, true, false);

                    break;
                case EntityType.RetargetedSkin:
                    // A paired skin's offset handle gets the actor it is retargeted to plus its
                    // configuration component. An unpaired skin gets its own offset component
                    // instead.
                    if (RetargetingHelper.IsRetargetedToActor(entity, out Entity actorEntity))
                        handle = new CustomCharacterPositionOffsetHandle(commandStack, entity.transform, actorEntity, entity.GetComponent<RetargetedSkinConfigurationsComponent>());
                    else
                        handle = new CustomCharacterUnpairedPositionOffsetHandle(commandStack, entity.transform, entity.GetComponent<UnpairedRetargetedSkinOffsetComponent>());

                    break;
                // A Coil Pro cannot be moved while any clip is active.
                case EntityType.CoilPro:
                    // The clip player is discarded because only the existence of an active clip
                    // matters, not whether it involves this Coil Pro.
                    if (entity.world.TryGetActiveClip(out IClipPlayer _))
                        unavailableReason = "Currently not possible to move a Coil Pro in a recorded clip";
                    else
                        handle = new CoilProPositionHandle(commandStack, entity.transform, entity.GetComponent<CoilProComponent>());
                    break;
                // Plain entities have no blocking condition, so a position handle is always
                // produced for them.
                case EntityType.Entity:
                    handle = new TransformPositionHandle<TransformPositionCommand>(commandStack, entity.transform, true, false);
                    break;
            }

            // Success comes from the handle alone. A set reason always goes with a null handle, so
            // it also means false.
            return handle != null;
        }

        /// <summary>
        /// Mirrors the position rules, but an active clip never changes which handle an actor gets.
        /// Only Coil Pro-driven actors and Coil Pros inside a clip are refused.
        /// </summary>
        public static bool TryRequestRotationHandle(this Entity entity, IStudioCommandStack commandStack, out ITransformHandle handle, out string unavailableReason)
        {
            handle = null;
            unavailableReason = null;

            var entityType = entity.GetEntityType();

            switch (entityType)
            {
                case EntityType.DrivenActor:
                    if (CoilProHelper.IsCoilProAttached(entity.GetComponent<NewtonComponent>(), out CoilProComponent _))
                    {
                        unavailableReason = "Cannot rotate a Coil Pro-driven Actor.";
                        break;
                    }

                    handle = new TransformRotationHandle<TransformRotationCommand>(commandStack, entity.transform, true, false);
                    break;
                // Unlike position and scale, rotation does not check whether the skin is paired to
                // an actor. Both cases rotate the skin's own transform.
                case EntityType.RetargetedSkin:
                    handle = new TransformRotationHandle<TransformRotationCommand>(commandStack, entity.transform, true, false);
                    break;
                case EntityType.CoilPro:
                    // Same refusal as for position, with the rotation wording. Outside a clip a
                    // Coil Pro gets an ordinary transform rotation handle rather than a dedicated
                    // one.
                    if (entity.world.TryGetActiveClip(out IClipPlayer _))
                        unavailableReason = "Currently not possible to rotate a Coil Pro in a recorded clip";
                    else
                        handle = new TransformRotationHandle<TransformRotationCommand>(commandStack, entity.transform, true, false);
                    break;
                case EntityType.Entity:
                    handle = new TransformRotationHandle<TransformRotationCommand>(commandStack, entity.transform, true, false);
                    break;
            }

            return handle != null;
        }

        /// <summary>
        /// Refused types never get a reason here, so callers see false with a null
        /// unavailableReason.
        /// </summary>
        public static bool TryRequestScaleHandle(this Entity entity, IStudioCommandStack commandStack, out ITransformHandle handle, out string unavailableReason)
        {
            handle = null;
            unavailableReason = null;

            var entityType = entity.GetEntityType();

            // Only retargeted skins and plain entities can be scaled. Actors and Coil Pro get no
            // handle and no reason.
            switch (entityType)
            {
                case EntityType.RetargetedSkin:
                    // A skin paired to an actor scales its humanoid and compensates position. An
                    // unpaired skin scales its own transform.
                    if (RetargetingHelper.IsRetargetedToActor(entity, out Entity _))
                        handle = new CustomCharacterScaleHandle(commandStack, entity.transform, entity.GetComponent<RetargetedSkinConfigurationsComponent>());
                    else
                        handle = new TransformScaleHandle<TransformScaleCommand>(commandStack, entity.transform, true, false);
                    break;
                case EntityType.Entity:
                    handle = new TransformScaleHandle<TransformScaleCommand>(commandStack, entity.transform, true, false);
                    break;
            }

            // For example, a DrivenActor or CoilPro returns false with a null reason, the same
            // result as an unmatched entity type.
            return handle != null;
        }
    }
}
