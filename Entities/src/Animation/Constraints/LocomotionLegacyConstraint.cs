/*
 * Poses a humanoid from exposed, non-serialized hip and foot targets given in the humanoid root's
 * local space. Execute converts those targets to world space using the root's rotation and
 * position. It then moves the hip and poses each leg through a three-joint chain solved by
 * KinematicStatic.QuickPose. While isPostProcessing is set, Execute leaves the pose alone. The
 * post-process layer it creates starts from freshly made legacy runtime data.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using MessagePack;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Components;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using Entities.Abstractions;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Serilog;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Animation.Constraints
{
    public class LocomotionLegacyConstraint : ComponentConstraint<HumanoidComponent>, IPostProcessable
    {
        /// <summary>
        /// When true, Execute returns right after the component lookup, so no hip or leg changes
        /// are written.
        /// </summary>
        [IgnoreMember]
        public bool isPostProcessing { get; set; } = false;

        /// <summary>
        /// Local to the humanoid root. For the feet, the Y component also controls how strongly
        /// Kinematic pulls the foot toward the target.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Hip Position", false)]
        public Vector3 hipPosition;
        [IgnoreMember]
        [ExposedProperty("LeftFootPosition", false)]
        public Vector3 LeftFootPosition;
        [IgnoreMember]
        [ExposedProperty("LeftFootOrientation", false)]
        public Vector3 LeftFootOrientation;
        [IgnoreMember]
        [ExposedProperty("RightFootPosition", false)]
        public Vector3 RightFootPosition;
        [IgnoreMember]
        [ExposedProperty("RightFootOrientation", false)]
        public Vector3 RightFootOrientation;
        /// <summary>
        /// When true, Execute moves the hip but skips both leg solves.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("DEBUG", false)]
        public bool DEBUG;

        /// <summary>
        /// <inheritdoc cref="ConstraintComponentBase.FriendlyName"/>
        /// </summary>
        [IgnoreMember]
        public override string FriendlyName => "Locomotion Legacy";

        /// <summary>
        /// <inheritdoc cref="ConstraintComponentBase.componentCount"/>
        /// </summary>
        [IgnoreMember]
        public override int componentCount => 1;

        [IgnoreMember]
        public bool DoProcessing { get => isConstraintActive; }

        /// <summary>
        /// <inheritdoc cref="ConstraintComponentBase"/>
        /// </summary>
        /// <param name="animatables">List of potential entities the component can be found in</param>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            var newtonComponent = constrainedComponent.GetReferencedComponent(animatables);

            if (newtonComponent == null)
                return;

            //if another process is writing data from the file we don#t want to mess with it
            if (isPostProcessing)
                return;

            // The root is the parent of the hip's transform, so targets are relative to the frame
            // that contains the hip.
            TransformComponent humanoidRoot = newtonComponent.hip.entity.transform.parent;

            // World = root rotation applied to the local target, plus the root position. For
            // example, with an identity root rotation at (1,0,0), a hip target of (0,1,0) becomes
            // (1,1,0).
            Vector3 worldSpaceHipPosition = humanoidRoot.rotation.MultiplyWithVector(hipPosition) + humanoidRoot.position;
            Vector3 worldSpaceLeftFootPosition = humanoidRoot.rotation.MultiplyWithVector(LeftFootPosition) + humanoidRoot.position;
            Vector3 worldSpaceRightFootPosition = humanoidRoot.rotation.MultiplyWithVector(RightFootPosition) + humanoidRoot.position;

            HipPose(newtonComponent, worldSpaceHipPosition, 0.0f, enforcement);
            if (DEBUG)
                return;
            // enforcement scales the pull toward each foot target inside Kinematic.
            Kinematic(newtonComponent, HumanBodyBone.LeftFoot, HumanBodyBone.LeftUpperLeg, worldSpaceLeftFootPosition, LeftFootOrientation, enforcement);
            Kinematic(newtonComponent, HumanBodyBone.RightFoot, HumanBodyBone.RightUpperLeg, worldSpaceRightFootPosition, RightFootOrientation, enforcement);
        }

        public static void HipPose(HumanoidComponent humanoidComponent, Vector3 hipposition, float level, float blend)
        {
            humanoidComponent.hip.entity.transform.position = hipposition;
        }


        public static void Kinematic(HumanoidComponent humanoidComponent, HumanBodyBone EndBone, HumanBodyBone chainRoot, Vector3 position, Vector3 orientation, float enforcement)
        {
            // invBlend falls as the target rises. With enforcement 1, Y=0 gives 1 (full move) and
            // Y=1 gives 0 (the foot stays put). Y=0.25 with enforcement 0.8 gives 0.6. The target
            // height is then flattened to 0.
            float invBlend = (1.0f - position.Y) * enforcement;
            position.Y = 0;

            Entity EndEntity = humanoidComponent.GetBoneEntity(EndBone);
            EndEntity.transform.UnFreezeInternalUpdate();

            // The starting rotation is saved so it can be written back after QuickPose, keeping
            // the foot's world rotation while the leg moves.
            Vector3 initialPosition = EndEntity.transform.position;
            Quaternion initialRotation = EndEntity.transform.rotation;

            // The chain is built from the foot, its parent and its grandparent, with UnitY passed
            // as the vector argument.
            Limp limp = new Limp(EndEntity.parent.parent.transform, EndEntity.parent.transform, EndEntity.transform, Vector3.UnitY, false);

            Entities.Components.Physics.ICollider i_collider = EndEntity.GetComponentWithInterface<Entities.Components.Physics.ICollider>();
            if (i_collider != null) {

                // These offsets shift the target so the collider's lowest point lands on the
                // target height and its AABB centre lands on the target X and Z. For example, a
                // lowest point 0.08 below the foot moves the target Y up to 0.08.
                Vector3 lowest = i_collider.LowestPoint() - initialPosition;
                Vector3 AABot = i_collider.GetAABB().Center - initialPosition;
                Vector3 fixedPosition = new Vector3(position.X - AABot.X, position.Y - lowest.Y, position.Z - AABot.Z);
                // Raises the starting height to the adjusted target height, so the blend never
                // starts from below it.
                if (initialPosition.Y < fixedPosition.Y) initialPosition.Y = fixedPosition.Y;
                KinematicStatic.QuickPose(limp, Vector3.Lerp(initialPosition, fixedPosition, invBlend));
                EndEntity.transform.rotation = initialRotation;
            }
            else
            {
                // The same height clamp as the collider branch, applied to the unadjusted target.
                if (initialPosition.Y < position.Y) initialPosition.Y = position.Y;
                KinematicStatic.QuickPose(limp, Vector3.Lerp(initialPosition, position, invBlend));
                EndEntity.transform.rotation = initialRotation;
            }
        }


        /// <summary>
        /// Produces a translation whose length is the arc length (angle in radians × radius) along
        /// a direction perpendicular to both UnitY and the start-end rotation axis. For example, 90
        /// degrees with radius 0.1 gives about 0.157.
        /// </summary>
        private static Vector3 RollTranslation(Vector3 start, Vector3 end, float radius)
        {
            float angle = start.Angle(end);
            // Near-zero angles return zero instead of normalizing a zero cross product.
            if (angle > float.Epsilon)
            {
                Vector3 crossProduct = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, Vector3.Cross(start, end)));
                float angleInRadians = angle * EntityMathematics.Mathf.Deg2Rad;
                float length = angleInRadians * radius;

                Vector3 result = crossProduct * length;
                return result;
            }

            return Vector3.Zero;
        }

        public BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip, BaseLayer targetlayer, ILogger logger)
        {
            // Each new layer gets its own runtime data from NewRuntimeData rather than state taken
            // from the clip.
            return new LocomotionLegacyPostProcessLayer(logger, this, parentClip,  targetlayer, BasePostProcessLocomotionLayer<LocomotionLegacyRuntimeData>.NewRuntimeData());
        }

        internal override void InternalEvaluateProperties(ReadOnlySpan<BaseAnimatableReference> actionObjects, TimeLong time)
        {
            base.InternalEvaluateProperties(actionObjects, time);
        }
    }
}
