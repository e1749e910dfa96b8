using System;
using System.Numerics;
using EntityMathematics.Extensions;
using EntityMathematics;
using Entities.Components;
using EntityTypes.Animation;
using Entities.Components.Reference;
using Entities.Abstractions.Helper;
using Serilog;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    /// <summary>
    /// Holds the two leg limps of a humanoid for the IK steps in KinematicStatic.
    /// </summary>
    public class IKbody
    {
        public Limp LeftLeg { get; private set; }
        public Limp RightLeg { get; private set; }

        /// <summary>Creates the leg limps of a humanoid.</summary>
        /// 
        /// <param name="humanoidComponent">The humanoid whose leg bones make up the limps.</param>
        public IKbody(HumanoidComponent humanoidComponent)
        {
            // Both legs share this local hinge axis; the right leg is mirrored through its flipped
            // flag instead of a different axis.
            Vector3 axis = new Vector3(0, 0, -1);

            LeftLeg = new Limp(humanoidComponent.GetBoneEntity(HumanBodyBone.LeftUpperLeg).transform,
                               humanoidComponent.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform,
                               humanoidComponent.GetBoneEntity(HumanBodyBone.LeftFoot).transform,
                               axis, false);
            RightLeg = new Limp(humanoidComponent.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform,
                                humanoidComponent.GetBoneEntity(HumanBodyBone.RightLowerLeg).transform,
                                humanoidComponent.GetBoneEntity(HumanBodyBone.RightFoot).transform,
                                axis, true);
        }

    }

    /// <summary>Shape that describes a functional Limp and it's state. Flipped Limp's have their IK rotational space mirrored and have inverted hinge axis.</summary>
    public class Limp
    {
        public ComponentReference<TransformComponent> Upper { get; private set; }
        public TransformComponent upper { get => Upper.component; }
        public ComponentReference<TransformComponent> Lower { get; private set; }
        public TransformComponent lower { get => Lower.component; }
        public ComponentReference<TransformComponent> End { get; private set; }
        public TransformComponent end { get => End.component; }
        public Vector3 defaultaxis;
        public bool flipAxis { get; private set; }

        /// <summary>
        /// Hinge axis in world space from the lower bone's transform. It falls back to the local
        /// default when the transformed vector cannot be normalized, so callers always get a usable
        /// direction.
        /// </summary>
        public Vector3 Axis()
        {
            Vector3 axis = lower.TransformVector(defaultaxis);
            if (!axis.NormalizeSafe()) return defaultaxis;
            else return axis;
        }

        /// <summary>Container for 3 joints that make up a limp</summary>
        /// <param name="_upper">Begin of the limp, a root or a parent limp lower to this.</param>
        /// <param name="_lower">The joint in the middle of this limp</param>
        /// <param name="_end">The outer joint of this limp</param>
        /// <param name="_hingeaxis">the local hingeaxis of this limp's lower bone</param>
        /// <param name="_flipped">True if this limp's lower bone is mirrored</param>
        public Limp(TransformComponent _upper, TransformComponent _lower, TransformComponent _end, Vector3 _hingeaxis, bool _flipped = false)
        {
            Upper = new ComponentReference<TransformComponent>() { BaseComponent = _upper };
            Lower = new ComponentReference<TransformComponent>() { BaseComponent = _lower };
            End = new ComponentReference<TransformComponent>() { BaseComponent = _end };

            defaultaxis = _hingeaxis;
            flipAxis = _flipped;
        }

        //OVERRIDES//
        public override string ToString() => $"Limp: U:{Upper}, L:{Lower}, E:{End}, DA: {defaultaxis}, fa: {flipAxis}";
    }

    /// <summary>Inverse Kinematics Shapes and steps</summary>
    /// <remarks>
    /// Steps:
    /// Forward (Pose) - Find an arbitrary point inside reach to push a limp towards
    /// Inverse (RePose)- push and pull that constraints a limp through three joint positions.
    /// </remarks>
    public static class KinematicStatic
    {
        /// <summary>
        /// Solve the solution to reach a given target with a and a set axis.
        /// Projection of root is triangulated with provided max length.
        /// </summary>
        /// <param name="limp">Chain to solve</param>
        /// <param name="target">Objective for the limp to reach (end joint)</param>
        /// <param name="slideAxis">A vector to project the target unto</param>
        public static void Pose(Limp limp, Vector3 target, Vector3 slideAxis)
        {
            // The parent is moved first so the target is within reach before the joints are
            // rotated. The end rotation is saved and restored so solving the legs does not turn
            // the foot.
            SlideParent(limp, target, slideAxis);
            Quaternion rootrotation = limp.end.rotation;
            RePose(limp, target, Vector3.Zero, true);
            limp.end.rotation = rootrotation;
        }

        /// <summary>
        /// Calculates a vector as the length the Actor needs to move to reach the target
        /// </summary>
        /// <param name="limp"></param>
        /// <param name="targetposition"></param>
        /// <returns>Absolute vector to the nearest point necissary to reach target</returns>
        public static Vector3 MoveToReach(Limp limp, Vector3 targetposition, float feather = 0f)
        {
            // Returns the leftover distance past full extension along the direction to the target,
            // never shorter than feather. Example: 1.2 to target, length 1.0, feather 0 gives 0.2.
            // A target exactly at the upper joint normalizes a zero vector.
            Vector3 flatDelta = targetposition - limp.upper.position;
            float distToTarget = flatDelta.Length() - FullLength(limp) - feather;
            return Vector3.Normalize(flatDelta) * Mathf.Max(feather, distToTarget);
        }

        /// <summary>
        /// In rare cases it's possible for a target position to be further away from the actor than max distance.
        /// The actor root bone is translated to ensure it always reaches, unless 'push' is enabled.
        /// </summary>
        /// <param name="target">Objective for the limp to reach (end joint)</param>
        /// <param name="slideAxis">A vector to project the target unto</param>
        /// <param name="push">If allowed, the transform will always slide according to the provided axis to solve the target</param>
        public static void SlideParent(Limp limp, Vector3 targetposition, Vector3 slideAxis, bool push = false)
        {
            // A NaN target leaves the parent untouched.
            if (float.IsNaN(targetposition.X)) return;
            TransformComponent transfRoot = limp.upper.parent;
            Vector3 rootPos = limp.upper.position;
            float fullLength = FullLength(limp);

            Vector3 delta = rootPos - targetposition;
            // The offset is split into a part across slideAxis and a part along it; only the
            // along-axis part is solved by moving the parent.
            Vector3 horzLegVec = delta.ProjectOnPlane(slideAxis);
            float horzLegMag = horzLegVec.Magnitude();

            // When the across-axis distance alone is longer than the leg, no slide along the axis
            // can reach, so nothing moves.
            if (horzLegMag > fullLength)
            {
                _logger.Information($"IK Actor Slide Parent is unsolvable because target is too far away from origin: horzlegmag={horzLegMag}, fullextension={fullLength}");
                return;
            }
            // Height along the axis at which the fully extended leg just reaches. Example: across
            // 0.6 and length 1.0 give 0.8.
            float vertLegLength = LegLengthOfTriangle(horzLegMag, fullLength);
            Vector3 vertLegVec = delta.Project(slideAxis);
            // When the target lies in the plane, the along-axis direction is taken as slideAxis
            // itself.
            if (!vertLegVec.NormalizeSafe()) vertLegVec = slideAxis;

            Vector3 parentJointtarget = targetposition + horzLegVec + vertLegVec * vertLegLength;

            Vector3 newOffset = parentJointtarget - targetposition;

            // If full extension is longer than the current offset the leg already reaches, so the
            // parent moves only when push is set.
            if (newOffset.Magnitude() > delta.Magnitude() && push == false)
            {
                return; //Solvable without sliding
            }

            // The parent moves by the same offset needed to bring the upper joint to its solved
            // position, which keeps the parent-to-joint offset fixed.
            Vector3 parentPosition = transfRoot.position + parentJointtarget - rootPos;

            if (float.IsNaN(parentPosition.X))
            {
                _logger.Error("IK Actor Slide Parent has NAN's");
                _logger.Error($"-Parent.position:{transfRoot.position} parentJointtarget:{parentJointtarget} parentJoint:{rootPos} slideAxis:{slideAxis}");
                _logger.Information($"-parentJointtarget = {targetposition} + {horzLegVec} + {vertLegVec} * {vertLegLength}");
                _logger.Information($"-delta = {delta}, slideAxis={slideAxis}");
                _logger.Information($"-targetposition = {targetposition}, push={push}");
                _logger.Information($"-fullextension = {fullLength}");
                return;
            }

            transfRoot.position = parentPosition;
        }

        /// <summary>
        /// Calculates a legth a using Pythagoran's Theorem from two other sides
        /// </summary>
        /// <param name="legA"></param>
        /// <param name="hypotenuse"></param>
        /// <returns></returns>
        public static float LegLengthOfTriangle(float legA, float hypotenuse)
        {
            float legLength;
            // Returns 0 when the hypotenuse is shorter than the leg, in place of a NaN square
            // root.
            if (legA > hypotenuse) //Actor SQRT's imaginary
            {
                return 0;
            }
            legLength = (float)Math.Sqrt(hypotenuse * hypotenuse - legA * legA);

            return legLength;
        }

        /// <summary>
        /// Absolute maximum distance it's possible for limp to reach.
        /// </summary>
        /// <param name="limp"></param>
        /// <returns></returns>
        public static float FullLength(Limp limp) => (limp.upper.position - limp.lower.position).Length() + (limp.lower.position - limp.end.position).Length();

        /// <summary>
        /// Calculates the mantual length a limp would need to be to bring it to a desired angle
        /// </summary>
        /// <param name="limp"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static float TargetDistance(Limp limp, float angle)
        {
            // Distance from the upper joint to the end for a given knee angle in degrees, computed
            // from the current bone lengths.
            return TargetDistance((limp.lower.position - limp.upper.position).Length(), (limp.end.position - limp.lower.position).Length(), angle);
        }

        public static float TargetDistance(float UpperLeg, float LowerLeg, float angle)
        {
            //Convert angle from degrees to radians
            angle *= 0.017453292f;

            //calculate x and y coordinates of end, using pythagoron of longest side.
            float y = LowerLeg * (float)Math.Sin(angle);

            float x = LowerLeg * (float)Math.Cos(angle);
            // Law of cosines in coordinates: 0 degrees folds the lower bone back (|lower -
            // upper|), 180 degrees gives full extension (upper + lower).
            float totalLengthWithX = x - UpperLeg;

            double dsqrt = y * y + totalLengthWithX * totalLengthWithX;
            // Sqrt the number: this is the distance to put the end joint
            return (float)Math.Sqrt(dsqrt);
        }

        /// <summary>Inverse Kinematic solution for a limp's target based on 3 vectors and a hingeaxis.</summary>
        /// <param name="limp">3 joints and a hingeaxis; the sractive collection acted on. Most at limp.upper, limp.lower and limp.end</param>
        /// <param name="targetposition">Location in world space the endeffector or any 3rd point of the kties should be</param>
        /// <param name="kneetargetPosition">Location in world space around which the knee would rotate if autoKnee is false</param>
        /// <param name="autoKnee">If true the target is solved nonAmbigously, ignoring kneetargetPosition</param>
        /// <param name="keepEndOrientation"></param>
        /// <remarks>
        /// Calculate where the actor's knees and feet need to be relative to
        /// where the upper legs start and the lower legs start.
        /// The IKActor is accomplished by FK using the new bone positions:
        /// These two IK functions:
        /// Pose 
        /// RePosee
        /// One that allows implicit placing Pose(Limp,Target)
        /// One that allows starightforward manipulation with constraints RePose(Limp,Target,kneetargetPosition,...)
        /// </remarks>
        public static void RePose(Limp limp, Vector3 targetposition, Vector3 kneetargetPosition, bool autoKnee = true, bool keepEndOrientation = true)
        {
            if (float.IsNaN(targetposition.X)) return;
            // The end rotation is saved before the upper and lower bones are rotated, because
            // turning the parents also turns the end in world space.
            Quaternion startRotation = limp.end.rotation;
            //Setup
            float flip = 1;
            if (limp.flipAxis == true)
            {
                flip = -1;
            }

            Vector3 deltaUp = (limp.upper.position - limp.lower.position);     //middle to upper
            Vector3 deltaLow = (limp.lower.position - limp.end.position);      //end to middle
            Vector3 deltaTarget = (targetposition - limp.upper.position);      //end to target
            Vector3 deltaDefault = (limp.end.position - limp.upper.position);  //end to upper


            //Early out if target is invalid
            if (float.IsNaN(deltaTarget.X) || deltaTarget.SqrMagnitude() < 0.001f)
            {
                return;
            }

            //Knee
            //The angle of triangle at middle, max is 180 at rest
            float middleAngle = Vector3Extensions.Angle(deltaUp, deltaLow);
            // Weight 0 at a middle angle of 15 degrees or less, 1 at 30 or more. A nearly straight
            // leg gives an unstable cross-product normal, so the hinge-axis estimate is used there
            // instead.
            float kneeWeight = Mathf.InverseLerp(15.0f, 30.0f, middleAngle); //how not straight is the leg qantatively

            //The normal a plane sliced between up, low and forward
            Vector3 normalFromLow = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(deltaLow), Vector3.Normalize(deltaUp))) * flip;
            //What the default can be twisted on to reach the target
            Vector3 defaultOnPlane = Vector3Extensions.FromToRotation(deltaDefault, deltaTarget).MultiplyWithVector(limp.Axis());
            //Target distance
            //Triangle of sides from Default Axis
            float deltaTargetMag = deltaTarget.Magnitude();
            // Holds the triangle's angles in degrees (opposite the target distance, upper, lower),
            // or 180 on one component when the sides cannot form a triangle.
            Vector3 orientFlat = TrianglesFromLengths(deltaTargetMag, deltaUp.Magnitude(), deltaLow.Magnitude());

            //Reflect if we're too close.
            if (Vector3.Dot(normalFromLow, defaultOnPlane) < 0)
            {
                normalFromLow = Vector3.Reflect(normalFromLow, defaultOnPlane);
            }

            //Lerp between the two normals
            Vector3 targetKneeNormal = Vector3.Lerp(defaultOnPlane, normalFromLow, kneeWeight);
            // UnitX is the fallback when the blended normal cancels to zero.
            if (!targetKneeNormal.NormalizeSafe())
                targetKneeNormal = Vector3.UnitX;

            //look rotation of effector-Hipheight vector and targetnormal to knee
            //from this point onwards we're orientating limps, we don't touch the hinge axis values unless we need a knee target
            Vector3 forwardkneeTarget = Vector3.Cross(deltaTarget, targetKneeNormal);
            // deltaTarget is normalized here and forwardkneeTarget made perpendicular to it, which
            // LookRotation below expects.
            Vector3Extensions.OrthoNormalize(ref deltaTarget, ref forwardkneeTarget);

            if (autoKnee == false)
            {
                // With a manual knee target the computed forward is replaced. The sign flips for
                // unflipped limps so both sides aim the knee consistently.
                forwardkneeTarget = kneetargetPosition - limp.upper.position;
                if (!limp.flipAxis) forwardkneeTarget = -forwardkneeTarget;
            }

            //Upper Limpposition
            Quaternion upperlimpOrientation = QuaternionExtensions.LookRotation(deltaTarget, forwardkneeTarget);
            // Tilts the upper bone away from the straight line to the target by the triangle angle
            // in orientFlat.Z, mirrored for flipped limps.
            Quaternion additionalRotation = NumericsExtension.Euler(orientFlat.Z * flip, 0, 0);  //scoot the target rotation slightly to compensate for longer legs
            Quaternion newUpperRotation = upperlimpOrientation * additionalRotation;

            Vector3 upperOffset = newUpperRotation.MultiplyWithVector(new Vector3(0, 0, deltaUp.Magnitude()));
            Vector3 middlePosition = limp.upper.position + upperOffset;

            // Fixed offset that maps the look-rotation frame onto the bones' local axes; both bone
            // rotations use it.
            Quaternion lookrotationOffset = NumericsExtension.Euler(90, 0, 180);

            // If the knee would land on the target, the lower bone would have no direction, so the
            // bone rotations are skipped.
            if ((targetposition - middlePosition).SqrMagnitude() > 0.001f) //if the solution is too close to the target break
            {
                limp.upper.rotation = QuaternionExtensions.LookRotation(middlePosition - limp.upper.position, targetKneeNormal) * lookrotationOffset;
                limp.lower.rotation = QuaternionExtensions.LookRotation(targetposition - middlePosition, targetKneeNormal) * lookrotationOffset;
            }

            if (keepEndOrientation)
            {
                limp.end.rotation = startRotation;
            }
        }

        /// <summary>
        /// Variant of RePose using a from-to rotation.
        /// The hingeaxis value of the limp is ignored.
        /// </summary>
        /// <param name="limp"></param>
        /// <param name="targetposition"></param>
        public static void QuickPose(Limp limp, Vector3 targetposition)
        {
            // Bends the knee in its current plane and then swings the whole limp toward the
            // target, with no use of the hinge axis.
            Vector3 deltamI = (limp.upper.position - limp.lower.position);     //middle to upper
            Vector3 deltamE = (limp.lower.position - limp.end.position);      //end to middle
            Vector3 deltaTarget = (targetposition - limp.upper.position);     //root dest

            //Early out if target is invalid
            if (float.IsNaN(deltaTarget.X) || deltaTarget.SqrMagnitude() < 0.001f)
                return;

            float middleAngle = Vector3Extensions.Angle(deltamI, deltamE);
            Vector3 flatNormal = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(deltamE), Vector3.Normalize(deltamI)));

            float delta_TargetMag = deltaTarget.Magnitude();
            Vector3 orientFlat = TrianglesFromLengths(
                delta_TargetMag, deltamI.Magnitude(), deltamE.Magnitude()
            );

            //Calculate parameters for FKtransform
            float newkneeAngle = middleAngle - 180 + orientFlat.X;
            //Transform the lowerLimp around the upper limp, in the flatplane
            Quaternion footoffsetRotation = NumericsExtension.AngleAxis(newkneeAngle, flatNormal);

            limp.lower.rotation = footoffsetRotation * limp.lower.rotation;

            // End position is read after the lower bone was rotated, so the swing uses the new
            // knee pose.
            Vector3 upperoffsetVec = limp.end.position - limp.upper.position;

            Quaternion toTargetRotation = Vector3Extensions.FromToRotation(Vector3.Normalize(upperoffsetVec), Vector3.Normalize(deltaTarget));
            limp.upper.rotation = toTargetRotation * limp.upper.rotation;
        }
        public static readonly ILogger _logger = Entities.Abstractions.Helper.Logger.GetLogger().ForContext(typeof(KinematicStatic));

        /// <summary>
        /// Uses the angles of a triangle to seek the solution to a Limp when it's extended fully straight. 
        /// The Knowns are the three sidelengths of the triangle according to the Cosine Rule.
        /// </summary>
        /// <param name="dA"></param>
        /// <param name="dB"></param>
        /// <param name="dC"></param>
        /// <returns></returns>
        public static Vector3 TrianglesFromLengths(float dA, float dB, float dC)
        {
            // Target beyond full reach: reported as 180 on X, the fully straight limp.
            if (dB + dC < dA)
            {
                return new Vector3(180, 0, 0);
            }
            // Or the limbs are inverted
            else if (Mathf.Abs(dC - dB) > dA)
            {
                // Figure out whether after straitening Lower B or upper C are longest
                if (dC < dB) return new Vector3(0, 180, 0);
                else return new Vector3(0, 0, 180);
            }
            // General case under the Cosine rule
            else
            {
                float angleA = Angleof(dA, dB, dC);
                float angleB = Angleof(dB, dA, dC);
                // The third angle follows because a triangle's angles add to 180.
                float angleC = 180f - angleA - angleB;
                return new Vector3(angleA, angleB, angleC); //Return Vertical
            }
        }

        /// <summary>
        /// Helper funtion for the Cosine Rule
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        /// <returns></returns>
        static float Angleof(float A, float B, float C)
        {
            // Clamped so rounding just past plus or minus 1 does not make Acos return NaN. The
            // result is in degrees.
            float toACos = Mathf.Clamp((B * B + C * C - A * A) / (2 * B * C), -1, 1);
            return 57.29578f * (float)Math.Acos(toACos);
        }
        /// <summary>Uses result of Reachtarget assuming kneetarget in behind so it rotates inwards</summary>
        public static void Pose(Limp limp, Vector3 target)
        {
            RePose(limp, target, Vector3.Zero);
        }

        /// <summary>
        /// Finds the twist angle by looking where the end effector is in alignment with the hip.
        /// </summary>
        /// <param name="limp"></param>
        /// <returns></returns>
        public static float TwistAngle(Limp limp)
        {
            Vector3 endEffector = limp.end.position;
            Vector3 hip = limp.upper.position;
            Vector3 AxisVector = limp.Axis();
            // Axis is negated on flipped limps so both legs compare twist against the same
            // reference.
            if (limp.flipAxis) AxisVector = -AxisVector;
            //Transform to XZ with center on hips
            Vector3 offset = hip - endEffector;
            // Rotates the hip-to-end direction onto +Y so the axis can be compared on the XZ
            // plane.
            Quaternion toXZ = Vector3Extensions.FromToRotation(offset, Vector3.UnitY);
            Vector3 flatDefaultaxis = Vector3.Normalize(Vector3Extensions.ProjectOnPlane(toXZ.MultiplyWithVector(AxisVector), Vector3.UnitY));
            //Compare in Relation to default on XZ
            float angleToDefault = Vector3Extensions.SignedAngle(Vector3.UnitZ, flatDefaultaxis, Vector3.UnitY);
            // Result in degrees is 90 minus the signed angle from +Z; an axis along +X gives 0.
            return 90f - angleToDefault;
        }

        /// <summary>
        /// Determines the necessary position to set a limp's kneetarget to.
        /// </summary>
        /// <param name="limp"></param>
        /// <param name="IKTarget"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static Vector3 TwistTarget(Limp limp, Vector3 IKTarget, float angle)
        {
            angle *= 0.017453292f;
            //Setup a vector relative to the center of the hips to the target
            var twistRotationFromUp = Vector3Extensions.FromToRotation(Vector3.UnitY, limp.upper.position - IKTarget);
            // Unit direction on the XZ plane at the given angle from +Z, which is then rotated so
            // +Y follows the hip-to-target line.
            Vector3 rotateAround = new Vector3((float)Math.Sin(angle), 0, (float)Math.Cos(angle));

            return twistRotationFromUp.MultiplyWithVector(rotateAround); //align to target
        }

        /// <summary>
        /// Keeps an amoothdamp of angle continuous instead of trying to ride the edges of understandable angle values
        /// and glitching out every few thousandth percent.
        /// E.G. angle changes -1000 -> 1000, which in a continuous world, is 40 degrees downwards, is instead seen as 1000 upwards.
        /// Flawed, but that's okay.
        /// </summary>
        /// <param name="currentAngle"></param>
        /// <param name="angle"></param>
        public static void ContinuousAngleValue(ref float currentAngle, ref float angle)
        {
            // Shifts angle by whole turns until it lies within 180 degrees of currentAngle.
            // Example: current 170, angle -170 becomes 190. Only angle is changed.
            float delta = angle - currentAngle; //lerp the target angle to our current angle
            while (Mathf.Abs(delta) > 180f)
            {
                if (delta > 0f) angle = angle - 360f;
                else angle = angle + 360f;
                delta = angle - currentAngle;
            }
        }
    }
}
