/*
 * Sorts scene elements into SceneElementType values and decides whether they can be deleted.
 * Entities are sorted by their entity type and other elements by their runtime type. The deletion
 * check first rejects null or unsynced elements, then, except for live actor clips, refuses
 * everything while a clip is active, and then checks a per-type table.
 */
using System;

using Entities;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Helper;

using EntityTypes.Enums;

namespace StudioRuntimes.Utilities
{
    public static class StudioSceneHelper
    {
        /// <summary>
        /// Entity is matched first, then clips, folders and live actions; anything else is NONE.
        /// </summary>
        public static SceneElementType GetSceneElementType(this ISceneElement sceneElement) =>
            sceneElement switch
            {
                Entity entity => entity.GetSceneElementType(),
                IClipPlayer clip => SceneElementType.CLIP,
                StudioFolder folder => SceneElementType.FOLDER,
                Entities.Animation.Actions.LiveActions.BaseLiveAction liveAction => SceneElementType.LIVE_INPUT,
                _ => SceneElementType.NONE,
            };

        private static SceneElementType GetSceneElementType(this Entity entity)
        {
            // RIG maps to NONE, which CanBeDeleted rejects; entity types not listed here throw.
            return entity.GetEntityType() switch
            {
                EntityType.NONE => SceneElementType.NONE,
                EntityType.ACTOR => SceneElementType.ACTOR,
                EntityType.CHARACTER => SceneElementType.CHARACTER,
                EntityType.RIG => SceneElementType.NONE,
                EntityType.COIL_PRO => SceneElementType.COIL_PRO,
                EntityType.GENERIC => SceneElementType.GENERIC_ENTITY,
                _ => throw new NotImplementedException(),
            };
        }

        public static bool CanBeDeleted(this SceneElementType sceneElementType, IStudioScene scene)
        {
            // A null scene skips the active-clip check; while a clip is active, this overload lets
            // nothing of any type be deleted.
            bool blockDeletionForActiveClip = scene != null && scene.world.TryGetActiveClip(out _);
            if (blockDeletionForActiveClip) return false;

            return sceneElementType switch
            {
                SceneElementType.NONE => false,
                SceneElementType.GENERIC_ENTITY => true,
                SceneElementType.ACTOR => true,
                SceneElementType.CHARACTER => true,
                SceneElementType.CLIP => true,
                SceneElementType.LIVE_INPUT => false,
                SceneElementType.FOLDER => true,
                SceneElementType.COIL_PRO => false,
                _ => throw new NotImplementedException(sceneElementType.ToString())
            };
        }

        public static bool CanBeDeleted(this ISceneElement sceneElement, IStudioScene scene)
        {
            if (sceneElement == null) return false;
            if (sceneElement.IsSyncingComplete() == false) return false;
            if (sceneElement is LiveActorClip) return true; //Added specifically so live clips can be deleted manually if needed, since LiveClipManager handles this operation


            // Live actor clips return before this point, so they stay deletable even while a clip
            // is active.
            return CanBeDeleted(sceneElement.GetSceneElementType(), scene);
        }

        /// <summary>
        /// True only for clip players whose clip type is GROUP_ASSET.
        /// </summary>
        internal static bool IsGroupAsset<T>(this T sceneElement) where T : ISceneElement
        => sceneElement is IClipPlayer clipPlayer && clipPlayer.clipType == ClipType.GROUP_ASSET;
    }
}
