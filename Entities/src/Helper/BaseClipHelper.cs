/*
 * Maps one clip or a sequence of clips to the root entity of every animatable in their layers,
 * skipping animatables without an entity; repeated roots are kept.
 */
using Entities.Animation;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Helper {
    public static class BaseClipHelper {
        public static IEnumerable<Entity> GetClipEntities(this IEnumerable<BaseClip> clips) => clips.SelectMany(clip => clip.GetClipEntities());
        public static IEnumerable<Entity> GetClipEntities(this BaseClip clip) {
            return BaseClip.GetAllAnimatables(clip.GetLayers()).Where(animatable => animatable.entity != null).Select(animatable => animatable.entity.root);
        }
    }
}
