/*
 * Bends each toe bone of a humanoid so that its tip follows a floor height as the foot rolls,
 * handling the right foot first and then the left. Execute finds the humanoid through the
 * referenced NewtonComponent and passes the constraint's enforcement to Run as the blend weight.
 * Run picks a floor height for each foot. That height is 0, or, when the locomotion component uses
 * snap spacing, a snapped level kept between frames in its toeBendState. ToeBend then computes a
 * tip target and writes the toe's local rotation. DeExecute sets both toe bones back to identity
 * local rotation.
 */
using System;
using System.Numerics;
using Entities.Animation;
using Entities.Components;
using Entities.Components.Physics;
using Entities.Extensions;
using EntityTypes.Animation;
using MessagePack;
using Mathf = EntityMathematics.Mathf;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Ray = EntityMathematics.Ray;
using Plane = System.Numerics.Plane;
using EntityMathematics.Extensions;
using Serilog;
using Entities.Abstractions.Helper;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class ToeBendConstraint : ComponentConstraint<NewtonComponent>
    {
        /// <summary>
        /// Holds the transforms of one foot, its toe, and a tip whose rest offset gives the toe's
        /// length and direction.
        /// </summary>
        private struct Foot
        {
            public TransformComponent foot;
            public TransformComponent toe;
            public TransformComponent tip;
            public bool right;

            public Foot(HumanoidComponent humanoid, bool right)
            {
                this.right = right;
                foot = humanoid.GetBoneEntity(right ? HumanBodyBone.RightFoot : HumanBodyBone.LeftFoot).transform;
                toe = humanoid.GetBoneEntity(right ? HumanBodyBone.RightToes : HumanBodyBone.LeftToes).transform;
                // The first child of the toe entity serves as the tip.
                tip = toe.entity.GetChild(0).transform;
            }
        }

        /// <summary>
        /// This value is compared against a squared distance, so it is not itself a length; below
        /// it, an unlocked foot keeps its stored floor level.
        /// </summary>
        private const float FOOT_MOVED_SQUARED_DISTANCE_LIMIT = 0.316227766f;

        [IgnoreMember]
        private readonly ILogger _logger;

        public ToeBendConstraint()
        {
            _logger = Logger.GetLogger<ToeBendConstraint>();
        }

        [IgnoreMember]
        public override string FriendlyName => "Toe Bend";
        [IgnoreMember]
        public override int componentCount => 1;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            var newton = constrainedComponent.GetReferencedComponent(animatables);
            if (newton == null) return;

            var humanoid = newton.humanoidComponent;
            var budgetStateLocomotionComponent = newton.locomotionComponent;

            if (humanoid != null)
            {
                // The enforcement becomes the blend weight, and ToeBend does nothing when it is
                // zero or below.
                Run(humanoid, budgetStateLocomotionComponent, enforcement);
            }
            else
            {
                _logger.Error("Humanoid not found for " + GetType().ToString());
            }
        }

        private static Foot[] Feet(HumanoidComponent humanoid)
        {
            return new[]
            {
                new Foot(humanoid, true),
                new Foot(humanoid, false),
            };
        }

        // modifies slope, more weight given to pure horizontal (to help with heel rise) as the slope gets more vertical
        private static Vector3 HeadingForward(Quaternion rotation, Vector3 fw, Vector3 up)
        {
            // acos(forward.Y) lies in 0..π, so normalizedSlopeAngle runs from -1 (forward straight
            // up) through 0 (level) to 1 (straight down). When level, the weight is 0 and forward
            // is only flattened. Pointing straight down, the sign is 1 and the weight 1, giving
            // the rotated up vector. Pointing straight up, the sign is -1, giving the negated up
            // vector. Zeroing Y and normalizing leaves a horizontal unit heading.
            var forward = Vector3.Normalize(rotation.MultiplyWithVector(fw));
            var upForward = Vector3.Normalize(rotation.MultiplyWithVector(up));
            var angle = (float)Math.Acos(forward.Y);

            var normalizedSlopeAngle = (angle / (float)Math.PI - 0.5f) * 2f;
            float rotationSign = Math.Sign(normalizedSlopeAngle);
            var normalizedForward = Vector3.Lerp(forward, upForward * rotationSign, normalizedSlopeAngle * rotationSign);
            normalizedForward.Y = 0;
            return Vector3.Normalize(normalizedForward);
        }

        private static Plane FootPlane(Vector3 inNormal, Vector3 inPoint)
        {
            var normal = Vector3.Normalize(inNormal);
            // Under the System.Numerics convention dot(normal, p) + d = 0, this d puts inPoint on
            // the plane.
            var d = -Vector3.Dot(normal, inPoint);

            return new Plane(normal, d);
        }

        private static void Run(HumanoidComponent humanoid, Entities.Components.Locomotion.LocomotionComponent locomotion, float blend)
        {
            var feet = Feet(humanoid);
            foreach (var foot in feet)
            {
                // Without snap spacing the floor is world height 0.
                var floorLevel = 0f;
                if (locomotion != null && locomotion.UseSnapSpacing)
                {
                    // -1000 acts as no floor, since both below-floor cases in ToeBend then fail;
                    // it also stays in effect when the foot has no MeshColliderComponent.
                    floorLevel = -1000f;

                    var footLocked = foot.right ? locomotion.footGaitAnalyzerComponent.IsRightFootLocked() : locomotion.footGaitAnalyzerComponent.IsLeftFootLocked();
                    var mesh = foot.foot.entity.GetComponent<MeshColliderComponent>();
                    if (mesh != null)
                    {
                        // In both toeBendState arrays, index 1 holds the right foot and index 0
                        // the left.
                        var previousFootPosition = locomotion.toeBendState.footposition[foot.right ? 1 : 0];
                        var currentFootPosition = mesh.LowestPoint();
                        var lowestFootPointY = currentFootPosition.Y;
                        // Snaps to the nearest multiple of SnapSpacing. For example, Y 0.37 with
                        // spacing 0.25 gives round(1.48) = 1, so the level is 0.25.
                        var lowestPointOnSnap = Mathf.RoundToInt(lowestFootPointY / locomotion.SnapSpacing) * locomotion.SnapSpacing;

                        // Only a locked foot refreshes the stored position and level, so an
                        // unlocked foot is measured against where it was when it was last locked.
                        if (footLocked)
                        {
                            floorLevel = lowestPointOnSnap;
                            locomotion.toeBendState.footposition[foot.right ? 1 : 0] = currentFootPosition;
                            locomotion.toeBendState.footLevel[foot.right ? 1 : 0] = floorLevel;
                        }
                        else if (Vector3.DistanceSquared(currentFootPosition, previousFootPosition) < FOOT_MOVED_SQUARED_DISTANCE_LIMIT)
                        {
                            // A foot that has moved only slightly since its last locked position
                            // keeps the snapped level, so the toe stays on the same floor step.
                            floorLevel = locomotion.toeBendState.footLevel[foot.right ? 1 : 0];
                        }
                        else
                        {
                            // The foot moved too far, so the stored level is cleared and this
                            // frame uses no floor.
                            locomotion.toeBendState.footLevel[foot.right ? 1 : 0] = -1000f;
                        }
                    }
                }
                ToeBend(foot, humanoid, floorLevel, blend);
            }
        }

        private static void ToeBend(Foot foot, HumanoidComponent humanoid, float floorLevel = 0f, float blend = 1f)
        {
            // Each early return leaves the toe's local rotation as it was.
            if (blend <= 0) return;

            var footRotation = foot.foot.rotation;
            if (!footRotation.IsQuaternionValid()) return;

            var originalRotation = foot.toe.localRotation;
            if (!originalRotation.IsQuaternionValid()) return;

            // These are the foot axes in world space: local X is right, -Z is forward and Y is up.
            var right = footRotation.MultiplyWithVector(Vector3.UnitX);
            var footForward = footRotation.MultiplyWithVector(-Vector3.UnitZ);
            var footUp = footRotation.MultiplyWithVector(Vector3.UnitY);

            var verticalness = footUp.Y;

            // Fades the bend out as the foot tilts. The first factor runs from 0 at forward.Y -0.2
            // to 1 at 0.2, and the second from 1 at |right.Y| 0.5 to 0 at 0.7. For example,
            // forward.Y 0 and |right.Y| 0.6 give 0.5 × 0.5 = 0.25.
            var verticallyLimited = Mathf.InverseLerp(-0.2f, 0.2f, footForward.Y) * Mathf.InverseLerp(0.7f, 0.5f, Mathf.Abs(right.Y));
            // A foot whose up axis points below the horizontal is skipped.
            if (verticallyLimited <= 0 || verticalness < 0)
                return;

            // The tip below comes from its rest local offset, scaled by the toe's Y scale and
            // rotated by the foot rotation, so the toe's current rotation does not feed into the
            // target.
            var rootBone = foot.toe.position;

            // basic rotation without constraints
            var tip = rootBone + footRotation.MultiplyWithVector(foot.tip.localPosition * foot.toe.lossyScale.Y);

            // up is the tip offset along the foot's local Z. Lowering the root by that amount in
            // world Y, and adding the same amount to heelToToeVector, keeps rootBone +
            // heelToToeVector equal to the rest tip.
            var up = foot.foot.InverseTransformVector(tip - rootBone).Z;

            var offsetVector = new Vector3(0, up, 0);
            var heelToToeVector = tip - rootBone + offsetVector;

            // parallelize beginning of bone to the floor
            rootBone -= offsetVector;

            // distance between 2 ends of the bones
            var distance = (tip - rootBone).Length();

            // the bend target
            var flatForwardTipTarget = HeadingForward(foot.foot.rotation, -Vector3.UnitY, -Vector3.UnitZ) * distance;

            // The tip is chosen in one of three ways. It takes the flat heading target when that
            // lies below the floor but above the rest tip height. It takes a floor-clamped point
            // at the bone length when the rest tip is below the floor. Otherwise it keeps the rest
            // tip.
            var noFloorTargetPosition = rootBone + flatForwardTipTarget;
            if (noFloorTargetPosition.Y < floorLevel && noFloorTargetPosition.Y > rootBone.Y + heelToToeVector.Y)
            {
                // if we allowed this position to be changed then the heel will fall when snapping
                // we want the tip at this position in all cases
                tip = rootBone + flatForwardTipTarget;
            }
            else if (tip.Y < floorLevel) // tip too shallow in floor
            {
                // Starts halfway between the flat target and the rest direction. Ten passes of
                // setting Y to the floor and rescaling to the bone length then pull the point
                // toward where the sphere around the root meets the floor height.
                var averageTarget = rootBone + Vector3.Normalize((flatForwardTipTarget + heelToToeVector) / 2f) * distance;
                for (var i = 0; i < 10; ++i)
                {
                    averageTarget.Y = floorLevel;
                    // dont ask
                    averageTarget = rootBone + Vector3.Normalize(averageTarget - rootBone) * distance;
                }
                tip = averageTarget;
            }
            else
            {
                tip = rootBone + heelToToeVector;
            }

            // A NaN tip leaves the toe rotation unchanged.
            if (float.IsNaN(tip.X))
                return;

            // Casting from the tip along the horizontal right axis onto the plane through the root
            // with normal right moves the tip into the foot's side plane, so the toe hinges only
            // about the foot's right axis.
            var footPlane = FootPlane(right, rootBone);

            var projectRay = new Ray(tip, new Vector3(right.X, 0, right.Z));

            if (footPlane.Raycast(projectRay, out var dist))
            {
                // project to a plane parallel to foot right to ensure toe axis is parallel with heel
                tip = projectRay.GetPoint(dist);
            }

            // Rescales to the bone length, then removes any component along right.
            var direction = Vector3.Normalize(tip - rootBone) * distance;

            direction = direction.ProjectOnPlane(right);

            // The cross product with right gives an axis perpendicular to both the bone direction
            // and the foot's right axis.
            var up2 = Vector3.Cross(direction, right);
            up2 = up2.ProjectOnPlane(right);

            // make sure we got a valid transform (won't if look axis is nearly parallel to up)
            if (float.IsNaN(up2.X) || up2.Length() == 0)
                return;

            // LookRotation builds a world rotation from up2 and -direction. Multiplying by the
            // inverse foot rotation makes it relative to the foot, and blend × verticallyLimited
            // mixes it with the original local rotation.
            var res = footRotation.Invert() * QuaternionExtensions.LookRotation(up2, -direction);
            foot.toe.localRotation = Quaternion.Lerp(originalRotation, res, blend * verticallyLimited);
        }

        /// <summary>
        /// Resets both toes to identity local rotation, whatever rotation they held before.
        /// </summary>
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var humanoid = constrainedComponent.GetReferencedComponent(animatables)?.humanoidComponent;
            if (humanoid != null)
            {
                var leftToeBone = humanoid.GetBoneEntity(HumanBodyBone.LeftToes)?.transform;
                if (leftToeBone != null)
                {
                    leftToeBone.localRotation = System.Numerics.Quaternion.Identity;
                }

                var rightToeBone = humanoid.GetBoneEntity(HumanBodyBone.RightToes)?.transform;
                if (rightToeBone != null)
                {
                    rightToeBone.localRotation = System.Numerics.Quaternion.Identity;
                }
            }
        }
    }
}
