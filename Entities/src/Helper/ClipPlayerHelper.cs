/*
 * Extension methods that pull entities, live input components and clips out of an IClipPlayer by
 * walking its clips and their layers.
 */
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.LiveInput;
using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Animation.Actions.LiveActions;
using System.Runtime.CompilerServices;
using Guid = System.Guid;
using Entities.Animation.Actions;
using System.Security.Cryptography;
using Entities.Animation.Curves;
using EntityMathematics;

namespace Entities.Helper {
    //Offers different helper functions specialised in getting different things from a clip player.
    public static class ClipPlayerHelper {
        /// <summary>
        /// Delegates to BaseClipHelper with the player's current clips.
        /// </summary>
        public static IEnumerable<Entity> GetClipEntities(this IClipPlayer clipPlayer) =>
            BaseClipHelper.GetClipEntities(clipPlayer.GetClips());

        //Gets all livecomponents from all layers from the clipplayer, use this after gettings all the layers
        public static List<BaseLiveInputComponent> GetUniqueLiveInputComponents(this IClipPlayer clipPlayer) {
            // The set drops a component reached through more than one layer or clip. The returned
            // list has no defined order.
            HashSet<BaseLiveInputComponent> all_LiveComponents = new HashSet<BaseLiveInputComponent>();
            foreach (BaseLiveInputComponent comp in clipPlayer.GetClips().SelectMany((clip => clip.GetLayers()))
                .SelectMany((layer => layer.GetAllLayerLiveInputComponents<BaseLiveInputComponent>()))) {
                all_LiveComponents.Add(comp);
            }

            return all_LiveComponents.ToList();
        }

        public static bool TryGetClipWithTargetEntity<T>(this IClipPlayer clipPlayer, Entity targetEntity, out T clip)
            where T : BaseClip {
            // Keeps only clips of type T and takes the first one whose main target entity is found
            // and equals targetEntity under ==. When none match, clip is null and the method
            // returns false.
            clip = clipPlayer.GetClips().Where(x => x is T).Cast<T>().FirstOrDefault(x => x.TryGetMainTargetEntity(out Entity mainTargetEntity) && mainTargetEntity == targetEntity);
            return clip != null;
        }
    }
}
