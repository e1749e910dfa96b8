/*
 * Builds a copy of a world posed at one moment of its active animation, on a worker thread. It
 * clones the world and finds the clone's clip player whose guid matches the source's active clip.
 * Each clip without a valid main target gets the AnimatableComponent of the first root entity that
 * has one, and that player is activated. The copy is then played back to the midpoint of the first
 * valid clip's play range.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Components.Animation;
using Entities.Persistence;
using Entities.Persistence.Serializer;

namespace Entities.Functions {
    public class WorldMethodsLibrary {
        [Obsolete("Only used as a test function")]
        public static async Task<World> CreateSingleFrameWorld(World world) {
            return await Task.Run(() => {
                World singleFrameWorld = WorldSerializer.Clone(world);

                if (world.activeClip != null) {
                    // The clone holds its own clip players, so the match is by guid; the player is
                    // activated only when both it and an animatable root entity are found.
                    IClipPlayer clipPlayer = singleFrameWorld.animation.sceneAnimationClips.FirstOrDefault(x => x.guid == world.activeClip.guid);
                    Entity animatableEntity = singleFrameWorld.RootEntities.FirstOrDefault(x => x.GetComponent<AnimatableComponent>() != null);
                    AnimatableComponent animatable = animatableEntity?.GetComponent<AnimatableComponent>();

                    if (clipPlayer != null && animatable != null) {
                        foreach (AnimationClip clip in clipPlayer.GetClips()) {
                            if (!clip.HasValidMainTarget()) clip.SetMainTarget(animatable);
                        }

                        singleFrameWorld.SetActiveClip(clipPlayer);
                    }
                }

                if (singleFrameWorld.activeClip != null && singleFrameWorld.activeClip.HasClips()) {
                    var playRange = singleFrameWorld.activeClip.GetFirstValidClip().GetPlayRange();
                    // Midpoint of the play range; e.g. start 2 and end 6 give 4.
                    var middleTime = (playRange.start + playRange.end) * 0.5;
                    singleFrameWorld.PlaybackAtTime(middleTime);
                }

                return singleFrameWorld;
            });
        }
    }
}
