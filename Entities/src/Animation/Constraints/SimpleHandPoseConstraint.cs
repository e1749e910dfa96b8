/*
 * Applies a fixed finger curl to both hands of the humanoid linked to the constrained component on
 * each Execute. PoseHand first runs SmartGlovesNewtonRelations.PoseFingersInHand and then writes
 * the hand rotation back. CurlFinger then rotates three joints in each of five finger chains by
 * small amounts, mirrored between the hands.
 */
using Entities.Character;
using Entities.Components;
using System.Numerics;
using EntityMathematics.Extensions;
using System;
using Entities.Components.LiveInput;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using EntityTypes.Animation;
using MessagePack;

namespace Entities.Animation.Constraints
{
    public class SimpleHandPoseConstraint : ComponentConstraint<NewtonComponent>
    {
        [IgnoreMember]
        public override string FriendlyName => "Simple Hand Pose";
        [IgnoreMember]
        public override int componentCount => 1;
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            NewtonComponent target = constrainedComponent.GetReferencedComponent(animatables);
            // This also returns when the reference doesn't resolve, because a null value fails the
            // type pattern.
            if (target is not NewtonComponent newton) return;
            if (newton.humanoidComponent == null) return;
            PoseHand(newton.humanoidComponent, true, enforcement);
            PoseHand(newton.humanoidComponent, false, enforcement);
        }


        internal static void PoseHand(HumanoidComponent humanoid, bool isRight, float blend)
        {
            var handDir = isRight ? 1 : -1;
            // handDir flips the sign of side and roll for the left hand. hardOffset lowers each
            // bone index by one for the left hand, so the first root is 24 for the right hand and
            // 23 for the left.
            var hardOffset = isRight ? 0 : 1;
            var handTransform = humanoid.GetBoneEntity(isRight ? HumanBodyBone.RightHand : HumanBodyBone.LeftHand).transform;
            var handRotation = handTransform.rotation;


            SmartGlovesNewtonRelations.PoseFingersInHand(humanoid, isRight, 0, false);


            // Writes back, through SetWorldRotation, the rotation read before PoseFingersInHand,
            // replacing whatever that call left on the hand transform.
            handTransform.SetWorldRotation(handRotation);

            // The five finger roots are spaced eight enum values apart, and each call gets a curl
            // plus side and roll values already mirrored by handDir.
            CurlFinger(humanoid, (HumanBodyBone)(23 + 1 - hardOffset), -0.1f, -0.1f * handDir, -0.2f * handDir);
            CurlFinger(humanoid, (HumanBodyBone)(31 + 1 - hardOffset), -0.2f, -0.02f * handDir, 0f);
            CurlFinger(humanoid, (HumanBodyBone)(39 + 1 - hardOffset), -0.2f, 0.06f * handDir, 0f);
            CurlFinger(humanoid, (HumanBodyBone)(47 + 1 - hardOffset), -0.2f, 0.1f * handDir, 0.06f * handDir);
            CurlFinger(humanoid, (HumanBodyBone)(55 + 1 - hardOffset), -0.2f, 0.1f * handDir, 0.12f * handDir);

        }

        private static void CurlFinger(HumanoidComponent humanoid, HumanBodyBone FingerRoot, float curl, float side = 0, float roll = 0)
        {
            TransformComponent fingerBase = humanoid.GetBoneEntity(FingerRoot).transform;
            // Expects each finger root to have a first child that itself has a first child; only
            // the root receives side and roll.
            TransformComponent firstChild = fingerBase.GetChild(0);
            TransformComponent secondChild = firstChild.GetChild(0);

            // Each factor is scaled by 90, so a curl of -0.2 gives -18 on the curl axis of all
            // three joints. The result is multiplied onto the current rotation, so it adds to the
            // existing rotation rather than replacing it.
            fingerBase.rotation *= NumericsExtension.Euler(90 * curl, 90 * roll, 90 * side);
            firstChild.rotation *= NumericsExtension.Euler(90 * curl, 0, 0);
            secondChild.rotation *= NumericsExtension.Euler(90 * curl, 0, 0);
        }
    }
}
