/*
 * Records the humanoid pose produced by the layers before a baked target layer into this layer's
 * own curves, one key per post-process frame. At the start of a run it picks the curves to write,
 * creating any that are missing with room for every frame, and keeps each with the path it reads
 * from. After each frame's playback it reads the current value at each path on the cloned
 * character and writes it with the frame's time. By default only the hips' local position and each
 * bone's local rotation are recorded.
 */
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Locomotion;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using EntityMathematics;
using EntityTypes;
using Serilog;
using Serilog.Events;
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Animation.Layers.PostProcess
{
    public class PostProcessFilterClip : BasePostProcessBakedClip
    {
        /// <summary>
        /// Pairs each path on the cloned character with the curve its values go to; rebuilt at each
        /// run start that passes its checks, and null before the first such start.
        /// </summary>
        private List<(AnimatablePath, IAnimationCurve)> bakedCurves;

        private bool allTargets = false; // False means only baked transforms

        public PostProcessFilterClip(ILogger logger, AnimationClip parentClip, BaseLayer bakedTargetLayer, TimeLong timelineTime) : base(logger, parentClip, bakedTargetLayer, timelineTime)
        {

        }

        /// <summary>
        /// Leaves bakedCurves as it was when there is no cloned humanoid or animatable, or no baked
        /// target layer.
        /// </summary>
        protected override void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time)
        {
            var humanoid = postHumanoid;
            var animatable = postAnimatable;

            if (humanoid == null || animatable == null)
                return;

            if (bakedTargetLayer == null) //Must be a non-baked layer
                return;

            // The bones come from the cloned humanoid, so the values read later are the ones
            // produced by playback in the post-process world.
            var boneEntities = humanoid.GetAllBoneEntities();
            bakedCurves = new List<(AnimatablePath, IAnimationCurve)>();

            foreach (var boneEntity in boneEntities)
            {
                var transform = boneEntity.transform;

                if (!allTargets) //Only sampled by "posture", we don't care about dynamic bones
                {
                    if (boneEntity == humanoid.GetBoneEntity(HumanBodyBone.Hips)) //root transform only allow positional sample
                    {
                        AddComponentMemberCurves(animatable, transform, "localPosition", "X");
                        AddComponentMemberCurves(animatable, transform, "localPosition", "Y");
                        AddComponentMemberCurves(animatable, transform, "localPosition", "Z");
                    }

                    //Since on humanoid rig rotation is the easiest way to identify bone name 
                    AddComponentMemberCurves(animatable, transform, "localRotation");
                }
                else // Add every single component animatable attribute
                {
                    AddComponentCurves(animatable, transform);
                }
            }
        }

        /// <summary>
        /// The sub-member form picks one part of a member, such as X of localPosition, which gives
        /// the hips three separate curves.
        /// </summary>
        private void AddComponentMemberCurves(AnimatableComponent animatable, EntityComponent component, string memberName, string subMemberName = null)
        {
            AnimatablePath path;
            if (string.IsNullOrEmpty(subMemberName))
            {
                path = animatable.GetPathForAnimationAttributeInComponentByPropertyName(component, memberName);
            }
            else
            {
                path = animatable.GetPathForAnimationAttributeInComponentByPropertyName(component, memberName, subMemberName);
            }

            // Curves are looked up by this key in the layer's own action, so a later run reuses
            // the curve from an earlier run instead of adding a duplicate.
            var curveKey = StringUtils.Combine("*MainTarget*", path.ToString(), '|'); //member data currently only have 1 target so it's fine
            var fCurve = timeAction.GetFCurve(curveKey);
            if (fCurve == null)// Create curve if it doesn't exit yet
            {
                // A new curve is created with totalFrames keys, matching the frame indices written
                // later.
                fCurve = timeAction.CreateDefaultFCurveForType(path.targetProperty.AccessorType, totalFrames, false, 1);
                timeAction.AddFCurve(curveKey, fCurve);
            }

            bakedCurves.Add((path, fCurve));
        }

        private void AddComponentCurves(AnimatableComponent animatable, EntityComponent component)
        {

            // Same lookup-or-create step, applied to every animatable path of the component.
            var paths = animatable.GetPathsForAnimationTargets(component);
            foreach (var path in paths)
            {
                var curveKey = StringUtils.Combine("*MainTarget*", path.ToString(), '|');
                var fCurve = timeAction.GetFCurve(curveKey);
                if (fCurve == null)// Create curve if it doesn't exit yet
                {
                    fCurve = timeAction.CreateDefaultFCurveForType(path.targetProperty.AccessorType, totalFrames, false, 1);
                    timeAction.AddFCurve(curveKey, fCurve);
                }

                bakedCurves.Add((path, fCurve));
            }
        }
        //Use the curves to bake data to the layer we want to postprocess.
        protected override void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate)
        {
            var humanoid = postHumanoid;
            var animatable = postAnimatable;

            // Skips the frame when no run start has built the curve list yet.
            if (humanoid == null || animatable == null || bakedCurves == null)
                return;

            foreach (var baked in bakedCurves)
            {
                (AnimatableAnimationTargetPath path, IAnimationCurve fCurve) p = ((AnimatableAnimationTargetPath)baked.Item1, baked.Item2);
                // Each frame overwrites key currentFrame of every curve, so a re-run replaces
                // earlier keys in place; a sub-property path stores one part of the member,
                // otherwise the whole value is stored.
                if (p.path.subProperty != null)
                {
                    p.fCurve.SetKeyTime(currentFrame, time);
                    p.fCurve.SetKeyValue(currentFrame, p.path.subProperty.GetValue());
                }
                else
                {
                    p.fCurve.SetKeyTime(currentFrame, time);
                    p.fCurve.SetKeyValue(currentFrame, p.path.property.GetValue());
                }
            }
        }

        /// <summary>
        /// The curves are already written frame by frame, so nothing is left to do at the end.
        /// </summary>
        protected override void OnEndPostProcess(bool isCompleted)
        {
        }


        internal override void OnStatusChange(ProcessStatus oldStatus, ProcessStatus newStatus)
        {
        }

    }
}
