/*
 * Builds the set of entities exposed for a world or a clip player. When the world has an active
 * clip, the candidates are the targets of that clip's animatables. Otherwise they are every world
 * entity, or only the entities of recordable clips, depending on IncludeLiveInputOnly. Each
 * candidate goes through GetExposedEntities, which yields its root and, when the root is
 * retargeted to a character, either the character's root or the entity's own root. Hash sets
 * remove duplicates. A root qualifies only if it belongs to a world, carries none of the
 * live-input, MediaPipe or vision components, and passes the visibility filter.
 */
using System.Collections.Generic;
using System.Linq;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Serilog;

namespace Entities.Helper
{
    public static class ExposedEntityHelper
    {
        public static IEnumerable<Entity> GetCurrentExposedEntities(this Persistence.IWorld.IWorldOfEntities world, ExposedEntityOptions exposedEntityOptions)
        {
            // An active clip takes precedence, so the world's own entities are not consulted while
            // a clip plays.
            if(world.TryGetActiveClip(out var activeClip))
                return GetClipExposedEntities(activeClip, exposedEntityOptions);
            return GetWorldExposedEntities(world, exposedEntityOptions);
        }

        internal static IEnumerable<Entity> GetClipExposedEntities(this IClipPlayer clip, ExposedEntityOptions exposedEntityOptions)
        {
            var result = new HashSet<Entity>();
            // Flattens clips into layers and layers into animatables; one target may be animated
            // in several layers, and the HashSet keeps each resulting entity once.
            foreach(var animatable in clip.GetClips().SelectMany(e => e.GetLayers()).SelectMany(layer => layer.animatables))
            {
                // Animatables with an invalid target reference, or whose target entity cannot be
                // resolved, contribute nothing.
                if(!animatable.target.IsValid) continue;
                if(!animatable.TryGetTargetEntity(out var target))
                    continue;
                foreach(var entity in target.GetExposedEntities(exposedEntityOptions)) result.Add(entity);
            }
            return result;
        }

        /// <summary>
        /// Materialises the whole exposed set before testing whether it is non-empty.
        /// </summary>
        public static bool HasClipExposedEntities(this IClipPlayer clip, ExposedEntityOptions exposedEntityOptions)
            => clip.GetClipExposedEntities(exposedEntityOptions).Count() > 0;

        internal static IEnumerable<Entity> GetWorldExposedEntities(this Persistence.IWorld.IWorldOfEntities world, ExposedEntityOptions exposedEntityOptions)
        {
            // With IncludeLiveInputOnly true (the default), only the entities of the world's
            // recordable clips are used, reached through an as-cast to Persistence.World.
            var entities = !exposedEntityOptions.IncludeLiveInputOnly ?
                world.Entities :
                (world as Persistence.World).GetRecordableClips(exposedEntityOptions).GetClipEntities();
            return entities.SelectMany(entity => entity.GetExposedEntities(exposedEntityOptions)).ToHashSet();
        }

        public static bool IsExposedEntity(this Entity entity, ExposedEntityOptions exposedEntityOptions) => entity.GetExposedEntities(exposedEntityOptions).Count() > 0;

        internal static IEnumerable<Entity> GetExposedEntities(this Entity entity, ExposedEntityOptions exposedEntityOptions)
        {
            // A null options object falls back to the defaults, with all three flags true.
            exposedEntityOptions ??= new ExposedEntityOptions();
            var result = new HashSet<Entity>();
            if(entity.root.IsValidExposedEntity(exposedEntityOptions))
            {
                result.Add(entity.root);
            }
            //Retarget part
            if(entity.root.IsRetargetedToCharacter(out var characterEntity, out var source) && source.target.IsValid && characterEntity.IsValidExposedEntity(exposedEntityOptions))
            {
                // The retarget branch needs a valid source target and a valid character, but it
                // does not require the entity's own root to be valid. For example, if root R fails
                // the checks and its character C passes, the result is {C.root} when
                // IsNewtonSkeleton is true and {R} when it is false.
                result.Add(exposedEntityOptions.IsNewtonSkeleton ? characterEntity.root : entity.root);
            }
            return result;
        }

        private static bool IsValidExposedEntity(this Entity entity, ExposedEntityOptions exposedEntityOptions)
        {
                
            // Component checks go through interface lookup, so any component implementing one of
            // these types disqualifies the root.
            var isValid = entity?.root != null &&
                entity.root.BelongsInAWorld() &&
                !entity.root.TryGetComponentWithInterface<BaseLiveInputComponent>(out var _) &&
                !entity.root.TryGetComponentWithInterface<MediaPipeDotsComponent>(out var _) &&
                !entity.root.TryGetComponentWithInterface<MediaPipeSkeletonComponent>(out var _) &&
                !entity.root.TryGetComponentWithInterface<VisionLandmarksComponent>(out var _) &&
                !entity.root.TryGetComponentWithInterface<VisionSkeletonComponent>(out var _);

            // The visibility filter applies only to roots that have an AnimatableComponent; roots
            // without one are not excluded by it.
            if(entity.root.TryGetComponent<AnimatableComponent>(out var animatable) &&
               exposedEntityOptions.IncludeVisibleOnly && !animatable.IsVisible)
            {
                isValid = false;
            }

            return isValid;
        }
    }

    public class ExposedEntityOptions
    {
        public bool IncludeLiveInputOnly = true;
        public bool IncludeVisibleOnly = true;
        public bool IsNewtonSkeleton = true;
    }
}
