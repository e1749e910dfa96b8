/*
 * Replays a clip's locomotion through a second NewtonComponent, postNewton, which is bound to this
 * layer's first animatable. The constructor requires three things in order: the parent clip has a
 * main NewtonComponent, the locomotion layer has an animatable keyed "SmartSuitPro", and
 * animatable 0 resolves to a NewtonComponent. It marks the layer NotReady and stops at the first
 * one that is missing. UpdatePostProcessWorld copies calibration, lengths and snap settings from
 * the clip's Newton. The start, frame, end, interrupt and state hooks forward to postNewton's
 * LocomotionComponent. A profile event subscription keeps lengths in step until
 * ClearActorClipReferences removes it.
 */
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Locomotion;
using static Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro.SensorBodyModel;
using EntityTypes;
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;
using Serilog.Context;
using System;

namespace Entities.Animation.Layers.PostProcess
{
    public class PostProcessLocomotionLayer : BasePostProcessLocomotionLayer<SensorBodyModelRuntimeData>
    {
        /// <summary>
        /// Null when the clip is not an ActorClip, which is why the methods below use actorClip?.
        /// </summary>
        public ActorClip actorClip => animationClip as ActorClip;
        /// <summary>
        /// Uses ?. so that a missing locomotion layer yields only the prefix text.
        /// </summary>
        public override string FriendlyName => "Post Process Locomotion for " + locomotionLayer?.FriendlyName;
        protected override bool canStartPostProcessFromControlPoint => true;
       
        [Obsolete]
        internal static bool VerifyClipLocomotionLayer(ActorClip parentClip)
        {
            return parentClip.GetSmartsuitProLayer() != null;
        }

        /// <summary>
        /// Stays null when the constructor returns before the animatable check; otherwise it is
        /// filled through the out argument of TryGetTargetEntityComponentWithInterface.
        /// </summary>
        private NewtonComponent postNewton = null;
 
        
        public PostProcessLocomotionLayer(ILogger logger, IPostProcessable constraint, ActorClip parentClip, BaseLayer layer, SensorBodyModelRuntimeData initalruntimedata) : base(logger, constraint, parentClip, layer, initalruntimedata)
        {
            // Each failed requirement logs a warning, sets NotReady and returns, so later steps
            // such as the event subscription do not run.
            if (!parentClip.TryGetMainTargetEntityComponent<NewtonComponent>(out NewtonComponent clipNewton))
            {
                logger.Warning("[{FriendlyName}] parent clip has no newton actor", GetFriendlyName());
                SetStatus(ProcessStatus.NotReady);
                return;
            }

            // Find returns null when no animatable has the key "SmartSuitPro", and ?. turns that
            // into a null component.
            AnimatableComponent liveDeviceComponent = locomotionLayer.animatables.Find(e => e.key == "SmartSuitPro")?.target.component;
            if (liveDeviceComponent == null)
            {
                logger.Warning("[{FriendlyName}] parent clip has no live device entities", GetFriendlyName());
                SetStatus(ProcessStatus.NotReady);
                return;
            }
            
            if (!animatables[0].TryGetTargetEntityComponentWithInterface(out postNewton))
            {
                logger.Warning("[{FriendlyName}] animatable reference has no newton actor", GetFriendlyName());
                SetStatus(ProcessStatus.NotReady);
                return;
            }

            // Copies the Foot IK filter setting from the clip's own Newton and moves the post
            // entity to the origin.
            if (TryGetTargetLocomotionComponent(out LocomotionComponent locomotionComponent))
            {
                locomotionComponent.Foot_IK_Filter = clipNewton.locomotionComponent.Foot_IK_Filter;
                postNewton.entity.transform.position = Vector3.Zero;
            }

            if (liveDeviceComponent != null && locomotionComponent != null)
            {
                // The curve name is the animatable key, a pipe, then the property path; key "A"
                // and path "P" give "A|P".
                AnimatablePath trackerConfidenceProperty = postNewton.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(locomotionComponent, "TrackerConfidence");
                IAnimationCurve confidenceFCurve = layer.action.baseFCurves.GetBaseCurve(animatables[0].key + "|" + trackerConfidenceProperty.ToString());
                // Tracker data counts as present when the curve has more than one key, or when its
                // value at time zero is a float above zero. One key with confidence 0 keeps
                // partial processing; one key at 0.5, or two keys of any value, turns it off.
                if (confidenceFCurve != null && (confidenceFCurve.keyCount > 1 || (confidenceFCurve.Evaluate(Time.zero) is float confidence && confidence > 0)))
                {
                    _SupportControlPoint = false;
                    logger.Information("Locomotion Layer contains potent Tracker Data, partial Post Processing is disabled.");
                }
            }

            if (_SupportControlPoint)logger.Information("Locomotion supports partial Post Processing.");
            if (clipNewton.actorProfileComponent != null)
            {
                clipNewton.actorProfileComponent.CopyLengthsToNewton(postNewton);
                // After this subscription the profile calls back into this layer until
                // ClearActorClipReferences unsubscribes.
                clipNewton.actorProfileComponent.onApplyProfileToSkeleton += OnPairedNewtonApplyProfileToSkeletonEvent;
            }

        }

        /// <summary>
        /// Unsubscribes from the profile event of the clip's main Newton and drops the clip. When
        /// actorClip is null or has no main Newton, it returns early and leaves animationClip
        /// unchanged.
        /// </summary>
        public void ClearActorClipReferences()
        {
            var newton = actorClip?.GetMainTargetNewton();
            if (newton == null) return;
            if (newton.actorProfileComponent != null)
            {
                newton.actorProfileComponent.onApplyProfileToSkeleton -= OnPairedNewtonApplyProfileToSkeletonEvent;
            }

            animationClip = null;
        }

        private void OnPairedNewtonApplyProfileToSkeletonEvent(object sender, Entity e)
        {
            // A direct cast, so a sender that is not an ActorProfileComponent throws
            // InvalidCastException; the null test only handles a null sender.
            ActorProfileComponent actorProfileComponent = (ActorProfileComponent)sender;
            if (actorProfileComponent != null && postNewton != null)
            {
                actorProfileComponent.CopyLengthsToNewton(postNewton);
            }
        }

        /// <summary>
        /// Returns early without an ActorClip or a main Newton. Calibration and lengths are copied
        /// only when the Newton's entity has an ActorProfileComponent, while snap settings are
        /// always copied. The post entity is then reset to the origin with identity rotation on
        /// every call.
        /// </summary>
        protected override void UpdatePostProcessWorld()
        {
            var newton = actorClip?.GetMainTargetNewton();
            if (newton == null) return;
            var profile = newton.entity.GetComponent<ActorProfileComponent>();
            if (profile != null)
            {
                // Calibration transforms are applied before lengths are copied.
                newton.ApplyCalibrationTransforms(postNewton);
                profile.CopyLengthsToNewton(postNewton);
            }

            postNewton.locomotionComponent.SnapSpacing = newton.locomotionComponent.SnapSpacing;
            postNewton.locomotionComponent.UseSnapSpacing = newton.locomotionComponent.UseSnapSpacing;
            postNewton.entity.transform.position = Vector3.Zero;
            postNewton.entity.transform.rotation = Quaternion.Identity;
        }

        public void SetFootIKFilter(bool enabled)
        {
            if (TryGetTargetLocomotionComponent(out LocomotionComponent locomotionComponent)) locomotionComponent.Foot_IK_Filter = enabled;
        }

        /// <summary>
        /// Reads postNewton directly and returns false when it has no locomotion component.
        /// </summary>
        public bool TryGetTargetLocomotionComponent(out LocomotionComponent locomotionComponent)
        {
            locomotionComponent = postNewton.locomotionComponent; 
            return locomotionComponent != null;
        }

        /// <summary>
        /// The runtime data is cast with as, so data of another type arrives as null; the origin is
        /// passed as Vector3.Zero, matching the position resets elsewhere.
        /// </summary>
        protected override void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time, BaseRuntimeData runtimeData)
        {
            if (locomotionLayer == null) return;
            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return;
            locomotionComponent.OnStartPostProcess(startFrame, totalFrames, runtimeData as SensorBodyModelRuntimeData, locomotionLayer.timeAction, Vector3.Zero);
        }

        protected override void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate)
        {
            if (locomotionLayer == null) return;
            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return;
            // Looks up the "SmartSuitPro" animatable on every frame and reads the
            // SmartsuitProComponent from its entity.
            SmartsuitProComponent liveComponent = GetAnimatableTarget("SmartSuitPro").target.component.entity.GetComponent<SmartsuitProComponent>();
            locomotionComponent.OnFrame(liveComponent, time, currentFrame);
        }

        protected override void OnEndPostProcess(bool isCompleted)
        {
            if (locomotionLayer == null) return;
            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return;
            // Passes the locomotion layer's time action, this layer's typedAction and whether the
            // pass completed.
            locomotionComponent.OnEndPostProcess(locomotionLayer.timeAction, typedAction, isCompleted);
        }

        /// <summary>
        /// Returns null when there is no locomotion component; unlike the other hooks, it does not
        /// check locomotionLayer.
        /// </summary>
        protected override SensorBodyModelRuntimeData StoreSimulationState(TimeLong actionTime)
        {
            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return null;
            return locomotionComponent.StoreSimulationState(actionTime);
        }

        /// <summary>
        /// Applies the same two guards as the other hooks before notifying the component.
        /// </summary>
        protected override void OnPostProcessInterupt()
        {
            if (locomotionLayer == null) return;
            if (!TryGetTargetLocomotionComponent(out var locomotionComponent)) return;
            locomotionComponent.OnPostProcessInterrupted();
        }
    }
}
