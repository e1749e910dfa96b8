/*
 * Drives a humanoid's hip and legs from locomotion data held on one NewtonComponent. Execute
 * resolves that component and passes it to the static Run, which picks either the raw or the
 * post-processed hip and foot values. Run then places the hip bone and applies a leg solve through
 * the locomotion body model. InternalEvaluateProperties evaluates the post-processed channels at a
 * given time. As an IPostProcessable, the constraint also creates a locomotion post-process layer
 * seeded from the actor clip's sensor body model runtime data.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using MessagePack;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Components;
using Entities.Components.Locomotion;
using Entities.Helper;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using Entities.Abstractions.Helper;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Serilog;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public class LocomotionConstraint : ComponentConstraint<NewtonComponent>, IPostProcessable
    {
        /// <summary>
        /// Set in the constructor and used only to report a constrained component that cannot be
        /// found.
        /// </summary>
        [IgnoreMember] private readonly ILogger _logger;

        /// <summary>
        /// <inheritdoc cref="ConstraintComponentBase.FriendlyName"/>
        /// </summary>
        [IgnoreMember]
        public override string FriendlyName => "Locomotion";

        /// <summary>
        /// <inheritdoc cref="ConstraintComponentBase.componentCount"/>
        /// </summary>
        [IgnoreMember]
        public override int componentCount => 1;

        /// <summary>
        /// Not serialized but exposed. When true, Run draws crosses at locked feet and pivots for
        /// the calibration pose after posing.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("DEBUG", false)]
        private bool debug = false;
        /// <summary>
        /// Serialized under its key. Selects the knee-direction solve, but only when all four leg
        /// twist and angle channels have layers.
        /// </summary>
        [Key("twist_and_pop_smoothing")]
        [ExposedProperty("Use Twist'N'Pop Smoothing", false)]
        public bool useTwistNPopSmoothing = true;
        [IgnoreMember]
        public bool DoProcessing { get => isConstraintActive; }

        public LocomotionConstraint()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<LocomotionConstraint>();
        }

        /// <summary>
        /// <inheritdoc cref="ConstraintComponentBase"/>
        /// </summary>
        /// <param name="actionObjects">List of potential entities the component can be found in</param>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, bool forceExecute = false)
        {
            // forceExecute lets callers run the constraint even while it is inactive.
            if (!forceExecute && !isConstraintActive)
                return;

            var newtonComponent = constrainedComponent.GetReferencedComponent(actionObjects);

            if (newtonComponent != null)
            {
                Run(newtonComponent, useTwistNPopSmoothing, debug);
            }
            else
            {
                _logger.Verbose($"{nameof(LocomotionConstraint)}.{nameof(constrainedComponent)}: Could not find component {constrainedComponent.fullPath} for Constraint.");
            }
        }

        /// <summary>
        /// Evaluates all seven post-processed locomotion channels at the given time. If the
        /// NewtonComponent cannot be resolved, nothing is evaluated.
        /// </summary>
        internal override void InternalEvaluateProperties(ReadOnlySpan<BaseAnimatableReference> actionObjects, TimeLong time)
        {
           var newtonComponent = constrainedComponent.GetReferencedComponent(actionObjects);

            if (newtonComponent != null)
            {
                LocomotionComponent c = newtonComponent.locomotionComponent;

                c.bodyPositionPost.EvaluateCandidate(time);
                c.leftFootIKPositionPost.EvaluateCandidate(time);
                c.rightFootIKPositionPost.EvaluateCandidate(time);
                c.leftLegAnglePost.EvaluateCandidate(time);
                c.rightLegAnglePost.EvaluateCandidate(time);
                c.leftLegTwistPost.EvaluateCandidate(time);
                c.rightLegTwistPost.EvaluateCandidate(time);
            }
        }

        public static void Run(NewtonComponent newtonComponent, bool useTwistNPopSmoothing, bool debug)
        {
            LocomotionComponent lc = newtonComponent.locomotionComponent;
            // Without locomotion data, neither the hip nor the legs are touched.
            if(lc == null) return;

            // In raw mode the hip is still placed, but the leg-solve block below is skipped
            // entirely.
            Vector3 hipPosition = lc.UseRawLocomotionData ? lc.bodyPosition : (Vector3)lc.bodyPositionPost;
            Vector3 LeftFootPosition = lc.UseRawLocomotionData ? lc.leftFootIKTargetPosition : (Vector3)lc.leftFootIKPositionPost;
            Vector3 RightFootPosition = lc.UseRawLocomotionData ? lc.rightFootIKTargetPosition : (Vector3)lc.rightFootIKPositionPost;

            var hip = newtonComponent.humanoidComponent.GetBoneEntity(HumanBodyBone.Hips);
            hip.transform.localPosition = hipPosition;
            // The hip's parent transform is the frame in which the foot positions are interpreted
            // by both leg solves.
            TransformComponent transformComponent = hip.parent.transform;

            if(!lc.UseRawLocomotionData)
            {
                // All four post channels must report layers. If any one is missing, the plain
                // kinematic solve is used even when smoothing is enabled.
                if(useTwistNPopSmoothing && lc.leftLegTwistPost.HasLayers(true) && lc.rightLegTwistPost.HasLayers(true) && lc.leftLegAnglePost.HasLayers(true) && lc.rightLegAnglePost.HasLayers(true))
                {
                    // The parent's Euler Y is added to each leg twist, so the twists are measured
                    // relative to the body heading. For example, a parent Y of 30 and a left twist
                    // of 5 give 35.
                    float kneeTwist = transformComponent.rotation.ToEuler().Y;
                    newtonComponent.locomotionComponent.bodymodel.ApplyKneeDirectionNow(transformComponent, LeftFootPosition, RightFootPosition, kneeTwist + ((float)lc.leftLegTwistPost), kneeTwist + ((float)lc.rightLegTwistPost), (float)lc.leftLegAnglePost, (float)lc.rightLegAnglePost);
                }
                else
                {
                    // Here the foot positions go through the parent's TransformPoint first,
                    // whereas the knee-direction branch receives the parent transform and the
                    // untransformed positions.
                    newtonComponent.locomotionComponent.bodymodel.ApplyKinematicNow(transformComponent.TransformPoint(LeftFootPosition), transformComponent.TransformPoint(RightFootPosition));
                }
            }

            if (debug)
            {
                if (newtonComponent.locomotionComponent.footGaitAnalyzerComponent.IsLeftFootLocked())
                {
                    // The crosses are drawn at whichever foot positions Run used, raw or
                    // post-processed.
                    EntityGizmoShapes.Cross("", LeftFootPosition.ComposeMatrix(Quaternion.Identity), 0.1f, new Vector4(0.25f, 0.25f, 1f, 1f));
                }
                if (newtonComponent.locomotionComponent.footGaitAnalyzerComponent.IsRightFootLocked())
                {
                    EntityGizmoShapes.Cross("", RightFootPosition.ComposeMatrix(Quaternion.Identity), 0.1f, new Vector4(0.25f, 1f, 0.25f, 1f));
                }

                DrawCalibrationPose(newtonComponent);
            }
        }

        static void DrawCalibrationPose(NewtonComponent newton)
        {
            // Casts indices 0 through 20 to HumanBodyBone. Bones without a calibration pose
            // transform are skipped.
            for (int i = 0; i < 21; i++)
            {
               var pose =  newton.GetCalibrationPoseTransform((HumanBodyBone)i);
                if(pose != null)
                {
                    EntityGizmoShapes.Pivot(((HumanBodyBone)i).ToString(), pose.localToWorldMatrix, 0.2f, EntityTypes.Color.Color.white);
                }
            }
        }

        public BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip, BaseLayer targetlayer, ILogger logger)
        {
            // The clip is read as an ActorClip, and its stored sensor body model runtime data
            // becomes the layer's initial state.
            return new PostProcessLocomotionLayer(logger, this, parentClip as ActorClip, targetlayer, GetInitialRuntimeData((parentClip as ActorClip)));
        }

        internal SensorBodyModel.SensorBodyModelRuntimeData GetInitialRuntimeData(ActorClip actorClip)
        {
            return actorClip.sensorBodyModelRuntimeData;
        }
    }
}
