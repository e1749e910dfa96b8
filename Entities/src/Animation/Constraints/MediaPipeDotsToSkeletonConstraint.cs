/*
 * Poses a humanoid skeleton from MediaPipe pose landmarks held in a dots component, working as a
 * constraint with two component references: slot 0 is the constrained skeleton and slot 1 is the
 * landmark source. Execute resolves both, turns the three lock flags into a 0/1 multiplier and
 * hands everything to the static Run. Run orients and places the hip bone first, then the chest
 * and head, then legs and arms; the spine step reads the hip bone's position that Run has just
 * written, so that order matters. Run2 and the other solvers are further ways to pose the same
 * bones, built on shared vector helpers: two-bone IK, spherical-coordinate conversion, triangle
 * angles and angle/axis quaternions. Finger solving reads a separate live-input component and
 * keeps per-finger reference lengths on it from call to call.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Persistence;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Serialized with MessagePack, which writes only members that carry a Key attribute. The dots
    /// source reference therefore persists, while the lock, debug and advanced-solve flags marked
    /// IgnoreMember come back with their initializer values after deserialization.
    /// </summary>
    [MessagePackObject]
    public class MediaPipeDotsToSkeletonConstraint : ComponentConstraint<MediaPipeSkeletonComponent>
    {
        /// <summary>
        /// Created in the constructor and used only to report reference indexes other than 0 and 1.
        /// </summary>
        [IgnoreMember]
        private readonly ILogger _logger;

        /// <summary>
        /// Two references: slot 0 is the constrained skeleton handled by the base class, and slot 1
        /// is mediaPipeDotsSource. SetComponentReference and GetComponentReference switch on these
        /// same indexes.
        /// </summary>
        [IgnoreMember] 
        public override int componentCount => 2;
        [IgnoreMember] 
        public override string FriendlyName => "MediaPipeDotsToSkeleton";

        /// <summary>
        /// Slot 1 reference to the landmark component. It is resolved against the animatables span
        /// on every Execute and stored in MessagePack under its own property name.
        /// </summary>
        [Key(nameof(mediaPipeDotsSource))]
        [ExposedProperty("MediaPipeDotsSource", false, false)]  
        public ConstraintComponentReference<MediaPipeDotsComponent> mediaPipeDotsSource { get; set; } = new ConstraintComponentReference<MediaPipeDotsComponent>();
        
        /// <summary>
        /// In Run this only affects SolveSpineAndHead, which then draws neck, head, chest-forward
        /// and spine lines.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Debug Draw", false, false)]
        public bool debugDraw = false;
        
        /// <summary>
        /// Each lock flag sets its axis of the multiplier built in Execute to 0 instead of 1;
        /// setting only lockY, for example, gives (1, 0, 1).
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Lock X", false, false)]
        public bool lockX = false;
        
        [IgnoreMember]
        [ExposedProperty("Lock Y", false, false)]
        public bool lockY = false;
        
        [IgnoreMember]
        [ExposedProperty("Lock Z", false, false)]
        public bool lockZ = false;
        
        /// <summary>
        /// Passed to Run as doSolveHeadAdvanced, which forwards it to SolveSpineAndHead.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Solve Head Advanced", false, false)]
        public bool doSolveHeadAdvanced = false;
        
        [IgnoreMember]
        [ExposedProperty("Solve Hands Advanced", false, false)]
        public bool doSolveHandsAdvanced = false;

        public MediaPipeDotsToSkeletonConstraint()
        {
            _logger = Logger.GetLogger<MediaPipeDotsToSkeletonConstraint>();
        }

        /// <summary>
        /// Resolves the skeleton (slot 0) first and the landmark source (slot 1) second, and
        /// returns quietly if either is missing, so a constraint whose references are not linked
        /// leaves every bone as it was.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            var constrainedSkeleton = constrainedComponent.GetReferencedComponent(animatables);
            
            if (constrainedSkeleton == null)
            {
                return;
            }

            var src = mediaPipeDotsSource.GetReferencedComponent(animatables);
            
            if (src == null)
            {
                return;
            }
            
            // A locked axis becomes 0 and a free axis 1, so locking X and Z yields (0, 1, 0).
            Run(src, constrainedSkeleton, new Vector3(lockX ? 0 : 1, lockY ? 0 : 1, lockZ ? 0 : 1), doSolveHeadAdvanced, doSolveHandsAdvanced, debugDraw);
        }

        /// <summary>
        /// Poses the skeleton from one frame of landmarks. The hip comes first because
        /// SolveSpineAndHead reads the hip bone's world position, and the legs receive the same hip
        /// rotation to build their straight-leg reference.
        /// </summary>
        public static void Run(MediaPipeDotsComponent src, MediaPipeSkeletonComponent mediaPipeSkeletonComponent, Vector3 lockMult, bool doSolveHeadAdvanced, bool doSolveHandsAdvanced, bool debugDraw)
        {
            var humanoid = mediaPipeSkeletonComponent.humanoidComponent;

            // Midpoints of the hip and shoulder landmarks. Their difference is the torso's up
            // direction: hips centred at (0,0,0) and shoulders at (0,0.5,0) give up (0,1,0).
            var hipCentre = Vector3.Lerp(src.right_hip, src.left_hip, 0.5f);
            var shoulderCentre = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);

            // The shoulder and hip centres must differ, because a zero-length difference cannot be
            // normalized into a direction.
            var hipsUp = Vector3.Normalize(shoulderCentre - hipCentre);
            // Forward is perpendicular both to the torso up and to the right-to-left hip line, so
            // it follows the pelvis as it turns. With up (0,1,0) and hip line (1,0,0), the cross
            // product gives (0,0,-1).
            var hipsForward = Vector3.Cross(hipsUp, Vector3.Normalize(src.left_hip - src.right_hip));
            var hipsRotation = QuaternionExtensions.LookRotation(hipsForward, hipsUp);
            // Right-multiplying by the reference-pose hip rotation puts the landmark frame on top
            // of the bone's rest orientation, so an identity landmark frame leaves the hip at its
            // reference pose.
            hipsRotation *= humanoid.referencePose.GetRotation(HumanBodyBone.Hips);
            
            humanoid.hip.entity.transform.SetModelRotation(hipsRotation);
            // The source's global hip, mirrored across the XY plane by negating Z, becomes the
            // hip's local position; (0.1, 0.9, 0.4), for example, becomes (0.1, 0.9, -0.4).
            humanoid.hip.entity.transform.localPosition =
                new Vector3(src.global_hip.X, src.global_hip.Y, -src.global_hip.Z);
            
            SolveSpineAndHead(humanoid, src, lockMult, doSolveHeadAdvanced, debugDraw);

            // Legs first, then arms. The legs receive hipsRotation so that their straight-leg
            // reference axis follows the pelvis.
            ZalsazaLegs(humanoid, src, hipsRotation);
            ZalsazaArms(humanoid, src);
        }

        /// <summary>
        /// Variant of Run with three differences. It writes the hip position in model space rather
        /// than as a local position. It derives chest and head from landmarks through ZalsazaSpine
        /// rather than SolveSpineAndHead. It hands the legs an identity hip rotation, so their
        /// straight-leg reference uses the plain X axis.
        /// </summary>
        public static void Run2(MediaPipeDotsComponent src, MediaPipeSkeletonComponent mediaPipeSkeletonComponent, Vector3 lockMult, bool doSolveHeadAdvanced, bool doSolveHandsAdvanced, bool debugDraw)
        {
            var humanoid = mediaPipeSkeletonComponent.humanoidComponent;

            var hipCentre = Vector3.Lerp(src.right_hip, src.left_hip, 0.5f);
            var shoulderCentre = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);

            var hipsUp = Vector3.Normalize(shoulderCentre - hipCentre);
            var hipsForward = Vector3.Cross(hipsUp, Vector3.Normalize(src.left_hip - src.right_hip));
            var hipsRotation = QuaternionExtensions.LookRotation(hipsForward, hipsUp);
            hipsRotation *= humanoid.referencePose.GetRotation(HumanBodyBone.Hips);

            humanoid.hip.entity.transform.SetModelRotation(hipsRotation);
            humanoid.hip.entity.transform.SetModelPosition(new Vector3(src.global_hip.X, src.global_hip.Y, -src.global_hip.Z));

            ZalsazaSpine(humanoid, src);
            ZalsazaLegs(humanoid, src, Quaternion.Identity);
            ZalsazaArms(humanoid, src);
        }
        
        /// <summary>
        /// Orients the chest from the shoulder line and the hip-to-neck direction, then orients the
        /// head from the source's own headRotation. Both rotations are applied on top of
        /// reference-pose rotations, and the chest uses the Spine entry of that pose.
        /// </summary>
        private static void SolveSpineAndHead(HumanoidComponent humanoid, MediaPipeDotsComponent src, Vector3 lockMult, bool doSolveAdvanced, bool debugDraw)
        {
            var hips = Vector3.Lerp(src.left_hip, src.right_hip, 0.5f);
            var neck = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);
            // Distance from the skeleton's hip bone to the midpoint of its upper-arm bones; the
            // debug block below sets it beside the landmark spine length.
            var shoulders = Vector3.Lerp(humanoid.rightupperarm.entity.transform.position, humanoid.leftupperarm.entity.transform.position, 0.5f);
            var hipsShoulderDistance = (shoulders - humanoid.hip.entity.transform.position).Length();
            var spineDistance = (neck - hips).Length();
            
            var spineUp = Vector3.Normalize(neck - hips);
            // Chest forward is the cross product of the spine up and the right-to-left shoulder
            // line. This is the same construction Run uses at the pelvis, so shoulders twisting
            // against the hips show up as chest yaw.
            var spine3Forward = Vector3.Cross(Vector3.Normalize(neck - hips), Vector3.Normalize(src.left_shoulder - src.right_shoulder));
            var spine3Rotation = QuaternionExtensions.LookRotation(spine3Forward, spineUp);

            spine3Rotation *= humanoid.referencePose.GetRotation(HumanBodyBone.Spine);
            humanoid.chest.entity.transform.SetModelRotation(spine3Rotation);

            var head = Vector3.Lerp(src.left_ear, src.right_ear, 0.5f);
            
            if (debugDraw)
            {
                // Green runs from the neck to the ear midpoint, blue shows the chest forward
                // starting at the neck, and red runs from the neck down to the hips.
                EntitiesGizmo.DrawLine("headUP", neck, head, Color.green);
                EntitiesGizmo.DrawLine("headUP", neck, neck + spine3Forward, Color.blue);
                EntitiesGizmo.DrawLine("headUP", neck, hips, Color.red);
            }
            
            // The landmark source supplies the head rotation directly and only the reference-pose
            // head rotation is added to it, so the ear midpoint computed above feeds the debug
            // lines alone.
            var headRotation = src.headRotation * humanoid.referencePose.GetRotation(HumanBodyBone.Head);
            humanoid.head.entity.transform.SetModelRotation(headRotation);

            if (debugDraw)
            {
                var ratio = spineDistance / hipsShoulderDistance;
                var hipsPosition = humanoid.hip.entity.transform.position;
                // Draws the landmark spine vector re-anchored at the skeleton's hip bone, which
                // makes any size or direction mismatch between landmarks and rig visible.
                EntitiesGizmo.DrawLine("spine", hipsPosition, neck - hips + hipsPosition);
            }
        }
        
        /// <summary>
        /// Writes into point the foot of the perpendicular from q onto the infinite line through p1
        /// and p2. The variable projection holds the part of q's offset that is perpendicular to
        /// the line, and taking it away from q leaves the closest point. Example: p1 (0,0,0), p2
        /// (2,0,0) and q (1,1,0) give projection (0,1,0) and point (1,0,0). p1 and p2 must differ,
        /// because the line's squared length is a divisor.
        /// </summary>
        private static void PointOnLine(ref Vector3 point, Vector3 p1, Vector3 p2, Vector3 q)
        {
            var l = p2 - p1;
            var q1 = q - p1;
            
            var projection = q1 - Vector3.Multiply(l, Vector3.Dot(q1, l) / l.LengthSquared());
            
            var r = q - projection;
            point = r;
        }
        
        /// <summary>
        /// Leg solver in four steps. It scales landmark leg lengths to the rig and builds ankle
        /// targets anchored at the skeleton's upper-leg joints. It resets each leg chain to a
        /// hip-aligned reference pose. It runs ten passes of IKSolve2 per leg. Finally it aims each
        /// foot from the heel toward a toe landmark. The left side works on landmarks rotated by
        /// hipsRotation; the right side reads the raw landmark positions.
        /// </summary>
        private static void SolveLegs(HumanoidComponent humanoid, MediaPipeDotsComponent src, Vector3 hipsForward, Quaternion hipsRotation, Vector3 hipsUp, 
            bool debugDraw)
        {
            var l_hip = NumericsExtension.MultiplyWithVector(hipsRotation, src.left_hip);
            var l_knee = NumericsExtension.MultiplyWithVector(hipsRotation, src.left_knee);
            var l_ankle = NumericsExtension.MultiplyWithVector(hipsRotation,  src.left_ankle);
            var l_foot = NumericsExtension.MultiplyWithVector(hipsRotation, src.left_heel);

            var r_hip = NumericsExtension.MultiplyWithVector(hipsRotation, src.right_hip);
            var r_knee = NumericsExtension.MultiplyWithVector(hipsRotation, src.right_knee);
            var r_ankle = NumericsExtension.MultiplyWithVector(hipsRotation, src.right_ankle);
            var r_foot = NumericsExtension.MultiplyWithVector(hipsRotation, src.right_heel);
            
            // Rig leg length is the lower-leg offset plus the foot offset, that is, thigh length
            // plus shin length. Dividing it by the matching landmark length gives a scale factor.
            var leftnL2L = (humanoid.leftlowerleg.entity.transform.localPosition.Length() + humanoid.leftfoot.entity.transform.localPosition.Length());
            var leftmdist = (l_knee - l_hip).Length() + (l_foot - l_knee).Length();
            var rightmdist = (src.right_knee - src.right_hip).Length() + (src.right_heel - src.right_knee).Length();

            var leftratio = leftnL2L / leftmdist;
            var rightratio = leftnL2L / rightmdist;

            var lsacrum = humanoid.leftupperleg.entity.transform.position;
            var rsacrum = humanoid.rightupperleg.entity.transform.position;

            // Targets are landmark offsets from the hip, scaled and re-anchored at the rig's
            // upper-leg joint. With rig length 0.9 and landmark length 0.6 the ratio is 1.5, so a
            // knee 0.3 below the hip lands 0.45 below the joint.
            var lknee = ((l_knee - l_hip) * leftratio) + lsacrum;
            var rknee = (src.right_knee - src.right_hip) * rightratio + rsacrum;

            var lankle = ((l_ankle - l_hip) * leftratio) + lsacrum;
            var rankle = ((src.right_ankle - src.right_hip) * rightratio) + rsacrum;

            // Aims the thigh along the landmark hip-to-knee direction with hipsForward as up, then
            // adds a quarter turn about Y and the reference-pose rotation.
            var targetLeftLegForward = QuaternionExtensions.LookRotation(l_knee - l_hip, hipsForward);
            targetLeftLegForward = targetLeftLegForward *
                                         Quaternion.CreateFromAxisAngle(Vector3.UnitY, Mathf.PI / 2) * 
                                         humanoid.referencePose.GetRotation(HumanBodyBone.LeftUpperLeg);
                    
            // The current shin direction is compared, around the thigh axis, with the direction to
            // the scaled ankle target. The signed angle between them measures how far the knee
            // must swing around the thigh to face the target.
            var lowerLFront = Vector3.Normalize(humanoid.leftlowerleg.entity.transform.position -
                                                humanoid.leftfoot.entity.transform.position);
            
            var lowerLFrontTarget = Vector3.Normalize(lankle - humanoid.leftlowerleg.entity.transform.position);
            var upperLeftLegAxis = Vector3.Normalize(humanoid.leftupperleg.entity.transform.position -
                                                     humanoid.leftlowerleg.entity.transform.position);

            float signed_angle = NumericsExtension.SignedAngle(-lowerLFront, lowerLFrontTarget, upperLeftLegAxis);
            targetLeftLegForward =
                Quaternion.CreateFromAxisAngle(upperLeftLegAxis, Mathf.Deg2Rad * signed_angle) * targetLeftLegForward;
            
            // Unit vector from the closest point on the hip-to-ankle line out to the knee, which
            // is the direction the landmark knee bends; debug drawing shows it in white.
            Vector3 pointOnHipToAnkleLeft = new Vector3();
            PointOnLine(ref pointOnHipToAnkleLeft, l_hip, l_ankle, l_knee);
            var pointOnHipToKneeLeft = Vector3.Normalize(l_knee - pointOnHipToAnkleLeft);
            
            // Bend direction handed to IKSolve2: hipsForward swung about the thigh axis by the
            // signed angle, converted from degrees to radians, and drawn in red in debug mode.
            var targetLeftBendDir = NumericsExtension.MultiplyWithVector(Quaternion.CreateFromAxisAngle(upperLeftLegAxis, Mathf.Deg2Rad * signed_angle), hipsForward);
            targetLeftBendDir = Vector3.Normalize(targetLeftBendDir);

            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("", l_knee, l_knee + pointOnHipToKneeLeft, Color.white);
                EntitiesGizmo.DrawLine("", l_knee, l_knee + targetLeftBendDir, Color.red);
            }


            Vector3 pointOnHipToAnkleRight;
            Quaternion targetRightLegForward;
            Vector3 lowerRFront;
            Vector3 lowerRFrontTarget;
            Vector3 upperRightLegAxis;
            float r_signed_angle;
            Vector3 pointOnHipToKneeRight;
            Vector3 targetRightBendDir;
            Quaternion leftFootRot;
            Quaternion rightFootRot;
            bool doPostlegIK = false;

            
            // Both leg bones are reset to hipsRotation times their reference rotation before
            // solving. The IK passes compose onto the current rotation, so this reset makes them
            // start from the same pose every frame rather than from the previous frame's result.
            humanoid.leftupperleg.entity.transform.SetWorldRotation(hipsRotation * humanoid.referencePose.GetRotation(HumanBodyBone.LeftUpperLeg));
            humanoid.leftlowerleg.entity.transform.SetWorldRotation(hipsRotation * humanoid.referencePose.GetRotation(HumanBodyBone.LeftLowerLeg));
            
            float signAngle;
            bool doLIKIK;
            // Each IKSolve2 pass moves the foot only part of the way, because weight 0.85 lerps
            // the target from the current foot position and also scales the rotations. Repeating
            // the pass ten times narrows the remaining gap.
            for (int i = 0; i < 10; i++)
            {
                IKSolve2(humanoid, HumanBodyBone.LeftUpperLeg, HumanBodyBone.LeftLowerLeg, HumanBodyBone.LeftFoot, lankle, targetLeftBendDir, signed_angle, 0.85f);
            }
            
            // The foot faces from the heel toward a toe landmark raised by 0.03 in Y, with the
            // knee-minus-ankle shin direction as up; the reference-pose foot rotation is applied
            // on top.
            leftFootRot = QuaternionExtensions.LookRotation(new Vector3(src.left_foot_index.X, src.left_foot_index.Y + 0.03f, src.left_foot_index.Z) - l_foot,  l_knee - l_ankle);
            leftFootRot *= humanoid.referencePose.GetRotation(HumanBodyBone.LeftFoot);
            humanoid.leftfoot.entity.transform.SetModelRotation(leftFootRot);
            

            //right leg
            targetRightLegForward = QuaternionExtensions.LookRotation(src.right_knee - src.right_hip, hipsForward);
            // The right leg repeats the left-side steps using raw landmark positions. Its IKSolve2
            // call takes pointOnHipToKneeRight, the landmark knee-bend direction, as its bend
            // direction, whereas the left leg passes the swung hipsForward.
            targetRightLegForward = targetRightLegForward * Quaternion.CreateFromAxisAngle(Vector3.UnitY, Mathf.PI / 2) * humanoid.referencePose.GetRotation(HumanBodyBone.RightUpperLeg);
            lowerRFront = Vector3.Normalize(humanoid.rightlowerleg.entity.transform.position - humanoid.rightfoot.entity.transform.position);
                    
            lowerRFrontTarget = Vector3.Normalize(rankle - humanoid.rightlowerleg.entity.transform.position);
            upperRightLegAxis = Vector3.Normalize(humanoid.rightupperleg.entity.transform.position - humanoid.rightlowerleg.entity.transform.position);

            r_signed_angle = NumericsExtension.SignedAngle(-lowerRFront, lowerRFrontTarget, upperRightLegAxis);
            
            pointOnHipToAnkleRight = new Vector3();
            PointOnLine(ref pointOnHipToAnkleRight, src.right_hip, src.right_ankle, src.right_knee);
            pointOnHipToKneeRight = Vector3.Normalize(src.right_knee - pointOnHipToAnkleRight);
            
            targetRightBendDir = NumericsExtension.MultiplyWithVector(Quaternion.CreateFromAxisAngle(upperRightLegAxis, Mathf.Deg2Rad * r_signed_angle), hipsForward);
            targetRightBendDir = Vector3.Normalize(targetRightBendDir);

            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("", src.right_knee, src.right_knee + pointOnHipToKneeRight, Color.white);
                EntitiesGizmo.DrawLine("", src.right_knee, src.right_knee + targetRightBendDir, Color.red);
            }
            
            doLIKIK = false;
            // Same reset as on the left, so the right chain's IK also starts from the hip-aligned
            // reference pose.
            humanoid.rightupperleg.entity.transform.SetWorldRotation(hipsRotation * humanoid.referencePose.GetRotation(HumanBodyBone.RightUpperLeg));
            humanoid.rightlowerleg.entity.transform.SetWorldRotation(hipsRotation * humanoid.referencePose.GetRotation(HumanBodyBone.RightLowerLeg));

            for (int i = 0; i < 10; i++)
            {
                IKSolve2(humanoid, HumanBodyBone.RightUpperLeg, HumanBodyBone.RightLowerLeg, HumanBodyBone.RightFoot, rankle, pointOnHipToKneeRight, r_signed_angle, 0.85f);
            }

            
            // Same heel-to-toe aim as the left foot, built from raw right-side landmarks with the
            // toe raised by 0.03 in Y.
            rightFootRot = QuaternionExtensions.LookRotation(new Vector3(src.right_foot_index.X, src.right_foot_index.Y + 0.03f, src.right_foot_index.Z) - src.right_heel,  src.right_knee - src.right_ankle);
            rightFootRot *= humanoid.referencePose.GetRotation(HumanBodyBone.RightFoot);
            humanoid.rightfoot.entity.transform.SetModelRotation(rightFootRot);
            
            
            if (debugDraw)
            {
                // Draws from the scaled left knee along a knee direction stored on the source
                // component.
                EntitiesGizmo.DrawLine("leftUpperLeg", lknee, lknee + src.lastLeftKneeDir);
            }
        }

        /// <summary>
        /// Alternative leg solver without IK. It turns hip-to-knee and knee-to-ankle directions
        /// into spherical angles and writes the results as local bone rotations. Landmarks are
        /// first brought into the hip's frame with the inverse hip rotation, and then their Y and Z
        /// are negated.
        /// </summary>
        private static void SolveLegsKalido(HumanoidComponent humanoid, MediaPipeDotsComponent src, Quaternion hipsRotation, bool debugDraw)
        {
            var c1 = hipsRotation;
            var r_hip = NumericsExtension.MultiplyWithVector(c1.Invert(), src.right_hip);
            var r_knee = NumericsExtension.MultiplyWithVector(c1.Invert(), src.right_knee);
            var r_ankle = NumericsExtension.MultiplyWithVector(c1.Invert(), src.right_ankle);
            
            // Negating Y and Z is a 180 degree rotation about X; (0.1, -0.4, 0.2), for example,
            // becomes (0.1, 0.4, -0.2).
            r_hip = new Vector3(r_hip.X, -r_hip.Y, -r_hip.Z);
            r_knee = new Vector3(r_knee.X, -r_knee.Y, -r_knee.Z);
            r_ankle = new Vector3(r_ankle.X, -r_ankle.Y, -r_ankle.Z);
            
            var l_hip = NumericsExtension.MultiplyWithVector(c1.Invert(), src.left_hip);
            var l_knee = NumericsExtension.MultiplyWithVector(c1.Invert(), src.left_knee);
            var l_ankle = NumericsExtension.MultiplyWithVector(c1.Invert(), src.left_ankle);
            
            l_hip = new Vector3(l_hip.X, -l_hip.Y, -l_hip.Z);
            l_knee = new Vector3(l_knee.X, -l_knee.Y, -l_knee.Z);
            l_ankle = new Vector3(l_ankle.X, -l_ankle.Y, -l_ankle.Z);

            var lUpperLeg = humanoid.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform;
            var rUpperLeg = humanoid.GetBoneEntity(HumanBodyBone.RightLowerLeg).transform;

            // Thigh angles come from the hip-to-knee direction alone. Shin angles are the thigh's
            // spherical angles minus the shin's, so they describe the knee relative to the thigh.
            // Every value is a fraction of pi in [-1, 1].
            var r_thighRot = GetSphericalCoords(r_hip, r_knee);
            var r_shinRot = GetRelativeSphericalCoords(r_hip, r_knee, r_ankle);
            
            // Packs the angles into per-axis values: X takes the thigh theta, Y the negated
            // relative shin phi, and Z the thigh phi. The shin keeps only the magnitude of its
            // relative theta, negated, on X, so the knee bends the same way whatever the sign.
            var r_thigh_vec = new Vector3(r_thighRot.thetaOffset, -r_shinRot.phiOffset, r_thighRot.phiOffset);
            var r_shin_vec = new Vector3(-Math.Abs(r_shinRot.thetaOffset), 0, 0);
            var r_result = RigLeg(r_thigh_vec, r_shin_vec, true);
            
            // RigLeg turns the fractions back into radians, and GetQinXYZ turns those into
            // quaternions. The results are set as local rotations of the right upper-leg and right
            // lower-leg bones.
            var r_upRot = GetQinXYZ(r_result.rotUpVec);
            var r_lowRot = GetQinXYZ(r_result.rotLowVec);

            lUpperLeg.SetLocalRotation(r_upRot);
            rUpperLeg.SetLocalRotation(r_lowRot);

            var l_thighRot = GetSphericalCoords(l_hip, l_knee);
            var l_shinRot = GetRelativeSphericalCoords(l_hip, l_knee, l_ankle);

            var l_thigh_vec = new Vector3(l_thighRot.thetaOffset, -l_shinRot.phiOffset, l_thighRot.phiOffset);
            var l_shin_vec = new Vector3(-Math.Abs(l_shinRot.thetaOffset), 0, 0);
            var l_result = RigLeg(l_thigh_vec, l_shin_vec, false);
            
            // The left result is converted into the same reused variables and then set on the left
            // upper-leg and lower-leg bones.
            r_upRot = GetQinXYZ(l_result.rotUpVec);
            r_lowRot = GetQinXYZ(l_result.rotLowVec);

            var l_upRot = humanoid.GetBoneEntity(HumanBodyBone.LeftUpperLeg).transform;
            var l_lowRot = humanoid.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform;
            
            l_upRot.SetLocalRotation(r_upRot);
            l_lowRot.SetLocalRotation(r_lowRot);
        }

        /// <summary>
        /// Sets world rotations of head and chest straight from landmarks, with no reference-pose
        /// offsets. The head looks from the ear midpoint toward the nose, and its up is the negated
        /// normal of the nose-and-ears triangle. The chest looks along the left-to-right shoulder
        /// line, with the cross product of that line and the torso up as its up, and then takes a
        /// fixed Euler(-90, -90, 0) correction.
        /// </summary>
        private static void ZalsazaSpine(HumanoidComponent humanoid, MediaPipeDotsComponent src)
        {
            var spineFrontPos = new[] { src.left_hip, src.right_hip };
            var spineSidePos = new[] { src.left_shoulder, src.right_shoulder };
            var headSidePos = new[] { src.left_ear, src.right_ear };
            var headFrontPos = src.nose;
            var headIndicator = (headSidePos[0] + headSidePos[1]) / 2f;
            var headForward = headIndicator - headFrontPos;
            var headUp = Vector3.Cross(headSidePos[0] - headFrontPos, headSidePos[1] - headFrontPos);
            var spineSide = spineSidePos[1] - spineSidePos[0];
            var spineFront = spineFrontPos[1] - spineFrontPos[0];

            var headRot = QuaternionExtensions.LookRotation(-headForward, -headUp);

            // Torso up runs from the hip midpoint to the shoulder midpoint; each midpoint is the
            // left entry plus half of the left-to-right difference.
            var spineUp = (spineSidePos[0] + spineSide / 2) - (spineFrontPos[0] + spineFront / 2);
            var spineForward = Vector3.Cross(spineSide, spineUp);
            var spineRot = QuaternionExtensions.LookRotation(spineSide, spineForward) *
                           NumericsExtension.Euler(-90, -90, 0);

            var head = humanoid.head.entity.transform;
            var chest = humanoid.chest.entity.transform;

            head.rotation = headRot;
            chest.rotation = spineRot;
        }
        
        /// <summary>
        /// Poses both leg chains in world space from hip, knee and ankle landmarks, one side per
        /// loop pass, with index 0 left and 1 right. Each bone looks along a vector perpendicular
        /// to the knee hinge axis, with the reversed bone direction as up. Nearly straight legs,
        /// whose hinge axis is poorly defined, are rotated toward a reference built from the hip
        /// rotation's X axis.
        /// </summary>
        private static void ZalsazaLegs(HumanoidComponent humanoid, MediaPipeDotsComponent src, Quaternion hipRot)
        {
            var legSides = new[] { src.left_hip, src.right_hip };
            var kneeSides = new[] { src.left_knee, src.right_knee };
            var ankleSides = new[] { src.left_ankle, src.right_ankle };
            var heelSides = new[] { src.left_heel, src.right_heel };
            var footSides = new[] { src.left_foot_index, src.right_foot_index };
            var upperLegSides = new[] { humanoid.leftupperleg.entity.transform, humanoid.rightupperleg.entity.transform };
            var lowerLegSides = new[] { humanoid.leftlowerleg.entity.transform, humanoid.rightlowerleg.entity.transform };
            var footList = new[] { humanoid.leftfoot.entity.transform, humanoid.rightfoot.entity.transform };

            for (int sideID = 0; sideID < 2; sideID++)
            {
                var legSide = legSides[sideID];
                var kneeSide = kneeSides[sideID];
                var ankleSide = ankleSides[sideID];
                // Knee angle in degrees. factor is 0 up to 160 and 1 from 175, with 0.5 at 167.5,
                // so only nearly straight legs get the hip-based correction.
                var angle = Between3Points(legSide, kneeSide, ankleSide);
                var factor = Mathf.InverseLerp(160, 175, angle);
                var upLegSide = kneeSides[sideID] - legSides[sideID];
                var lowLegSide = ankleSides[sideID] - kneeSides[sideID];
                var footSide = footSides[sideID] - heelSides[sideID];

                var heel = heelSides[sideID] - kneeSides[sideID];

                // Hinge axis, normal to both thigh and shin. Its length shrinks toward zero as the
                // leg straightens, which is why the correction below is faded in by factor.
                var axis = Vector3.Cross(upLegSide, lowLegSide);

                var upLegRot =
                    QuaternionExtensions.LookRotation(Vector3.Cross(axis, -upLegSide),
                        -upLegSide);
                
                var lowLegRot = QuaternionExtensions.LookRotation(Vector3.Cross(axis, -lowLegSide),
                    -lowLegSide);
                
                var footRot = QuaternionExtensions.LookRotation(footSide, -heel);

                // Both references are perpendicular to the hip-to-ankle line, one built from the
                // hinge axis and one from the hip's X axis. The rotation between them, scaled by
                // factor, carries the hinge-based frame over to the hip-based one; at factor 0 it
                // is the identity.
                var lastReference = Vector3.Normalize(Vector3.Cross(axis, legSide - ankleSide));
                var currentReference = Vector3.Normalize(Vector3.Cross(hipRot.MultiplyWithVector(Vector3.UnitX), legSide - ankleSide));
                
                var diffReference = lastReference.FromToRotation(currentReference); 
                var lerpReference = Quaternion.Lerp(Quaternion.Identity, diffReference, factor);
                
                // Fixed twist of 15 about the hip-to-ankle axis, passed to
                // NumericsExtension.AngleAxis as positive for the left side and negative for the
                // right. It is applied outermost on both leg bones.
                var legTwist = NumericsExtension.AngleAxis(sideID == 1 ? -15 : 15, ankleSide - legSide);

                // Upper and lower leg get the same twist and correction and differ only in their
                // own look rotation.
                upperLegSides[sideID].rotation = legTwist * lerpReference * upLegRot;
                lowerLegSides[sideID].rotation = legTwist * lerpReference * lowLegRot;
            }
        }
        
        /// <summary>
        /// Poses upper arm, forearm and hand on each side in world space from shoulder, elbow,
        /// wrist, index and pinky landmarks. The signs array holds -1 for left and +1 for right and
        /// mirrors the axis conventions between the sides. Nearly straight arms take their bend
        /// plane from the upper arm's parent rotation rather than from the elbow cross product.
        /// </summary>
        private static void ZalsazaArms(HumanoidComponent humanoid, MediaPipeDotsComponent src)
        {
            var upArmPos = new[] { src.left_shoulder, src.right_shoulder };
            var lowArmPos = new[] { src.left_elbow, src.right_elbow };
            var wristPos = new[] { src.left_wrist, src.right_wrist };
            var pinkyPos = new[] { src.left_pinky, src.right_pinky };
            var indexPos = new[] { src.left_index, src.right_index };
            var upperArmSides = new[] { humanoid.leftupperarm.entity.transform, humanoid.rightupperarm.entity.transform };
            var lowerArmSides = new[] { humanoid.leftlowerarm.entity.transform, humanoid.rightlowerarm.entity.transform };
            var handSides = new[] { humanoid.lefthand.entity.transform, humanoid.righthand.entity.transform };
            // The upper arms' parent transforms. Their rotation at the time of the call supplies
            // the side and Y axes for the fallback bend reference, so whatever rotation they hold
            // then shapes the result.
            var shoulders = new[] { upperArmSides[0].parent, upperArmSides[1].parent };

            var signs = new[] { -1.0f, 1.0f };

            for (var sideID = 0; sideID < 2; sideID++)
            {
                var upArm = Vector3.Normalize(lowArmPos[sideID] - upArmPos[sideID]);
                var lowArm = Vector3.Normalize(wristPos[sideID] - lowArmPos[sideID]);
                var target = Vector3.Normalize(wristPos[sideID] - upArmPos[sideID]);
                // Hand forward runs from the elbow to the index landmark. The hand's up comes from
                // crossing the pinky-to-index line with that forward, flipped by side so that both
                // hands share one convention.
                var thumb = Vector3.Normalize(indexPos[sideID] - lowArmPos[sideID]);
                var axis = Vector3.Cross(Vector3.Normalize(indexPos[sideID] - pinkyPos[sideID]), thumb) * signs[sideID];
                var up = Vector3.Cross(upArm, lowArm);

                // Elbow bend from NumericsExtension.Angle, mapped through InverseLerp(5, 25): a
                // value of 5 or less gives 0, 25 or more gives 1, and 15 gives 0.5.
                var dot = NumericsExtension.Angle(upArm, lowArm);
                var dotFactor = Mathf.InverseLerp(5, 25, dot);

                // Rotation taking the parent's side axis (-X for left, +X for right) onto the
                // shoulder-to-wrist direction. Applying it to the parent's Y axis, signed per
                // side, gives a bend-plane normal that follows where the arm points even when the
                // elbow is straight.
                var diff = shoulders[sideID].rotation
                    .MultiplyWithVector(new Vector3(signs[sideID], 0, 0))
                    .FromToRotation(target);
                var refUp = diff.MultiplyWithVector(shoulders[sideID].rotation.MultiplyWithVector(new Vector3(0, -signs[sideID], 0)));


                // Blends from the fallback normal when the arm is straight to the measured elbow
                // normal once the bend value reaches 25.
                var normal = Vector3.Lerp(refUp, up, dotFactor);


                // Each arm bone looks perpendicular to the bend normal with the reversed bone
                // direction as up, then takes a fixed Euler(180, 0, 90 times sign) correction, so
                // the Z turn flips between sides.
                var upArmRot =
                    QuaternionExtensions.LookRotation(Vector3.Cross(normal, -upArm),
                        -upArm) * NumericsExtension.Euler(180, 0, 90 * signs[sideID]);

                var lowArmRot =
                    QuaternionExtensions.LookRotation(Vector3.Cross(normal, -lowArm),
                        -lowArm) * NumericsExtension.Euler(180, 0, 90 * signs[sideID]);
                
                // The hand looks along the thumb vector with the palm axis as up, plus a 90 degree
                // Y turn whose sign is opposite to the side's sign.
                var handRot = QuaternionExtensions.LookRotation(thumb, axis) *
                              NumericsExtension.Euler(0, 90 * -signs[sideID], 0);

                
                // All three results are written as world rotations: upper arm, then forearm, then
                // hand.
                upperArmSides[sideID].rotation = upArmRot;
                lowerArmSides[sideID].rotation = lowArmRot;
                handSides[sideID].rotation = handRot;
            }
        }



        /// <summary>
        /// Builds a quaternion from rotations about X, Y and Z given in radians, negating X first.
        /// Each axis contributes cosine and sine of its half angle. Example: (0, 0, pi) gives (0,
        /// 0, 1, 0), a half turn about Z; (pi, 0, 0) gives (-1, 0, 0, 0), a half turn about X.
        /// </summary>
        private static Quaternion GetQinXYZ(Vector3 vector)
        {
            var cx = Math.Cos(-vector.X / 2);
            var cy = Math.Cos(vector.Y / 2);
            var cz = Math.Cos(vector.Z / 2);

            var sx = Math.Sin(-vector.X / 2);
            var sy = Math.Sin(vector.Y / 2);
            var sz = Math.Sin(vector.Z / 2);

            var q = new Quaternion(
                (float)(sx * cy * cz + cx * sy * sz),
                (float)(cx * sy * cz - sx * cy * sz),
                (float)(cx * cy * sz + sx * sy * cz),
                (float)(cx * cy * cz - sx * sy * sz));
            return q;
        }
        
        /// <summary>
        /// Multiplies normalized angle fractions by pi to get radians and adds 0.07 to the upper Z
        /// angle for the right leg or takes 0.07 off it for the left. Example: upper Z 0.5 on the
        /// right gives pi/2 + 0.07.
        /// </summary>
        private static (Vector3 rotUpVec, Vector3 rotLowVec) RigLeg(Vector3 upperLeg, Vector3 lowerLeg,
            bool isRight)
        {
            var dir = isRight ? 1 : -1;

            var localRotUpper = new Vector3(upperLeg.X * Mathf.PI, upperLeg.Y * Mathf.PI, (upperLeg.Z * Mathf.PI) + dir * 0.07f);
            var localRotLower = new Vector3(lowerLeg.X * Mathf.PI, lowerLeg.Y * Mathf.PI, lowerLeg.Z * Mathf.PI);
            return (localRotUpper, localRotLower);
        }
        
        /// <summary>
        /// Angles from a to b in the ZX, ZY and XY planes, each passed through NormalizeRadians so
        /// it comes out as a fraction of pi.
        /// </summary>
        private static Vector3 FindRotation(Vector3 a, Vector3 b)
        {
            return new Vector3(
                NormalizeRadians(Find2DAngle(a.Z, a.X, b.Z, b.X)),
                NormalizeRadians(Find2DAngle(a.Z, a.Y, b.Z, b.Y)),
                NormalizeRadians(Find2DAngle(a.X, a.Y, b.X, b.Y)));
        }
        
        /// <summary>
        /// atan2 of the difference in the second coordinate over the difference in the first, in
        /// radians within [-pi, pi]; identical points give atan2(0, 0), which is 0.
        /// </summary>
        private static float Find2DAngle(float a1, float a2, float b1, float b2)
        {
            var diffy = b2 - a2;
            var diffx = b1 - a1;
            return (float) Math.Atan2(diffy, diffx);
        }
        
        /// <summary>
        /// Folds an angle and divides it by pi. Values at or above pi/2 first drop by 2pi; values
        /// at or below -pi/2 gain 2pi and are then reflected as pi minus the angle. Traces: pi/2
        /// becomes 0.5, -pi/2 becomes -0.5, pi becomes 0, and 0.3 becomes about 0.095.
        /// </summary>
        private static float NormalizeRadians(float radian)
        {
            if (radian >= Mathf.PI / 2)
            {
                radian -= Mathf.PI * 2;
            }

            if (radian <= -Mathf.PI / 2)
            {
                radian += Mathf.PI * 2;
                radian = Mathf.PI - radian;
            }

            return radian / Mathf.PI;
        }
        
        /// <summary>
        /// Spherical angles of the unit direction from a to b. Theta is negated, and phi is turned
        /// into an elevation as pi/2 minus the angle from X; both are then normalized to fractions
        /// of pi. Example: direction (0,-1,0) has theta pi and phi pi/2, and returns (-1, 0). a and
        /// b must differ, because the length is a divisor.
        /// </summary>
        private static (float thetaOffset, float phiOffset) GetSphericalCoords(Vector3 a, Vector3 b)
        {
            var diffVec = b - a;
            var normVec = diffVec / diffVec.Length();
            
            var (theta, phi) = ToSphericalCoords(normVec);
            
            theta = -theta;
            phi = Mathf.PI / 2 - phi;
            
            var offsetTheta = NormalizeAngle(theta);
            var offsetPhi = NormalizeAngle(phi);

            return (offsetTheta, offsetPhi);
        }
        
        /// <summary>
        /// Difference between the spherical angles of a-to-b and b-to-c, each normalized to a
        /// fraction of pi, so equal directions give (0, 0). None of the three points may coincide
        /// with its neighbour, because both lengths are divisors.
        /// </summary>
        private static (float thetaOffset, float phiOffset) GetRelativeSphericalCoords(Vector3 a, Vector3 b, Vector3 c)
        {
            var diffVec = b - a;
            var diffVec2 = c - b;
            var normVec = diffVec / diffVec.Length();
            var normVec2 = diffVec2 / diffVec2.Length();
            var (theta, phi) = ToSphericalCoords(normVec);
            var (theta2, phi2) = ToSphericalCoords(normVec2);

            var thetaOffset = theta - theta2;
            var phiOffset = phi - phi2;
            var offsetTheta = NormalizeAngle(thetaOffset);
            var offsetPhi = NormalizeAngle(phiOffset);
            
            return (offsetTheta, offsetPhi);
        }

        /// <summary>
        /// Theta is the angle in the YZ plane measured from +Y toward +Z, and phi is the angle from
        /// +X. Dividing by the length lets a non-unit vector be passed in; a zero vector has no
        /// defined phi.
        /// </summary>
        private static (float theta, float phi) ToSphericalCoords(Vector3 vector)
        {
            return ((float)Math.Atan2(vector.Z, vector.Y), (float)Math.Acos(vector.X / vector.Length()));
        }
        
        /// <summary>
        /// Reduces an angle into [-pi, pi] and returns it divided by pi. C#'s % keeps the sign of
        /// the dividend, so negative inputs stay negative before folding. Example: 4 rad becomes 4
        /// - 2pi = -2.283, which gives -0.727.
        /// </summary>
        private static float NormalizeAngle(float angleToNormalize)
        {
            var value = angleToNormalize % (Mathf.PI * 2);
            value = value > Mathf.PI ? value - (Mathf.PI * 2) : value < -Mathf.PI ? (Mathf.PI * 2) + value : value;
            return value / Mathf.PI;
        }
        
        /// <summary>
        /// Computes a knee bend-plane normal for a three-joint limb. It returns defaultKneeDir when
        /// the target is NaN or lies within about 0.03 of the upper joint. Otherwise it blends a
        /// limb axis, swung by the rotation that turns the current upper-to-end direction toward
        /// the target, with the current knee direction as the knee bends from 15 to 30. The result
        /// is perpendicular to the upper-to-target line.
        /// </summary>
        private static Vector3 CalculateKneeDir(Vector3 defaultKneeDir, Vector3 upperPos, Vector3 lowerPos, Vector3 endPos, Vector3 targetPos, bool flipAxis, Vector3 limbAxis)
        {
            var side = flipAxis ? -1 : 1;
            var upper2Lower = upperPos - lowerPos;
            var lower2End = lowerPos - endPos;
            var upper2Target = targetPos - upperPos;
            var upper2End = endPos - upperPos;
            
            if (float.IsNaN(upper2Target.X) || Vector3Extensions.SqrMagnitude(upper2Target) < 0.001f)
            {
                return defaultKneeDir;
            }

            var kneeDirAngle = Vector3Extensions.Angle(upper2Lower, lower2End);
            var upperLowerAlignmentRatio = Mathf.InverseLerp(15, 30, kneeDirAngle);

            // Normal of the current knee plane, built from the chain's own segments and flipped
            // when flipAxis is set.
            var currentKneeDir = (Vector3.Normalize(Vector3.Cross(Vector3.Normalize(lower2End), Vector3.Normalize(upper2Lower))) * side);
            var endToDefaultDirShould = NumericsExtension.MultiplyWithVector(upper2End.FromToRotation(upper2Target), limbAxis);

            var distNodes = upper2Target.Magnitude();
            var triangles = TrianglesFromLengths(distNodes, upper2Lower.Magnitude(), lower2End.Magnitude());

            // When the measured knee direction points away from the expected one, it is reflected
            // across endToDefaultDirShould. If that vector has unit length, this flips the
            // component along it and makes the dot product positive.
            if (Vector3.Dot(currentKneeDir, endToDefaultDirShould) < 0)
            {
                currentKneeDir = Vector3.Reflect(currentKneeDir, endToDefaultDirShould);
            }

            // At a knee angle of 15 or below the expected direction is used alone; from 30 upward
            // the measured direction is used alone.
            var targetKneeDir = Vector3.Normalize(Vector3.Lerp(endToDefaultDirShould, currentKneeDir, upperLowerAlignmentRatio));

            var normY = Vector3.Cross(upper2Target, targetKneeDir);

            Vector3Extensions.OrthoNormalize(ref upper2Target, ref normY);

            return normY;
        }

        /// <summary>
        /// Interior angles in degrees of the triangle with sides dA, dB and dC, each opposite its
        /// own side. If dA exceeds dB + dC, the angle opposite dA is 180; if the difference between
        /// dB and dC exceeds dA, the angle opposite the longer of the two is 180. Example: sides 3,
        /// 4 and 5 give about (36.87, 53.13, 90).
        /// </summary>
        public static Vector3 TrianglesFromLengths(float dA, float dB, float dC)
        {
            if (dB + dC < dA)
            {
                return new Vector3(180, 0, 0);
            }
            
            if (Mathf.Abs(dC - dB) > dA)
            {
                if (dC < dB)
                {
                    return new Vector3(0, 180, 0);
                }

                return new Vector3(0, 0, 180);
            }

            var triA = Angleof(dA, dB, dC);
            var triB = Angleof(dB, dA, dC);
            var triC = 180 - (triA) - (triB);
            
            return new Vector3(triA, triB, triC);
        }
        
        /// <summary>
        /// Law of cosines for the angle opposite side A, returned in degrees. The cosine is clamped
        /// to [-1, 1] so that rounding cannot push Acos out of its domain; sides 3, 4 and 5 give
        /// 36.87.
        /// </summary>
        private static float Angleof(float A, float B, float C)
        {
            float kClampF = Mathf.Clamp((((B * B) + (C * C)) - (A * A)) / (2 * B * C), -1, 1);
            float kAcos = (Mathf.Rad2Deg * (float) Math.Acos(kClampF));
            return kAcos;
        }

        /// <summary>
        /// Keeps only the Y and W parts of the local rotation, which is its twist about Y, and
        /// strips that twist off. It then puts the reference pose's Y twist in its place. A local
        /// rotation that is a pure Y turn therefore becomes exactly the reference twist. Y and W
        /// must not both be zero, because the twist then cannot be normalized.
        /// </summary>
        private static void DecomposeRotation(TransformComponent transformComponent, HumanoidComponent humanoid, HumanBodyBone bodyBone)
        {
            var diffLocal = transformComponent.localRotation;
            diffLocal.X = 0;
            diffLocal.Z = 0;
            diffLocal = Quaternion.Normalize(diffLocal);
                    
            var offset = diffLocal.Invert() * transformComponent.localRotation;
            
            var refRot = humanoid.referencePose.GetRotation(bodyBone);
            var refTwist = refRot;
            refTwist.X = 0;
            refTwist.Z = 0;
            refTwist = Quaternion.Normalize(refTwist);
                        
            offset = refTwist * offset;
                    
            transformComponent.localRotation = offset;
        }

        /// <summary>
        /// Arm solver. It points each upper arm along the landmark shoulder-to-elbow direction,
        /// bends the forearm by the landmark elbow angle, and then rolls the upper arm about its
        /// own axis so that the forearm faces a wrist target scaled to the rig and anchored at the
        /// rig's shoulder joint.
        /// </summary>
        private static void SolveHands(HumanoidComponent humanoid, MediaPipeDotsComponent src, bool doSolveAdvanced, bool debugDraw)
        {
            var hipCentre = Vector3.Lerp(src.left_hip, src.right_hip, 0.5f);
            var shoulderCentre = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);
            
            var hipsForward = Vector3.Normalize(shoulderCentre - hipCentre);
            
            var foreArmLengthLeft = humanoid.leftlowerarm.entity.transform.localPosition.Length() +
                             humanoid.lefthand.entity.transform.localPosition.Length();

            var edgeLengthLeft = (src.left_elbow - src.left_shoulder).Length() +
                             (src.left_wrist - src.left_elbow).Length();
            
            var edgeLengthRight = (src.right_elbow - src.right_shoulder).Length() +
                             (src.right_wrist - src.right_elbow).Length();

            // Scale from landmark arm length to rig arm length. Example: a rig length of 0.5 over
            // a landmark length of 0.4 gives 1.25, so a wrist 0.4 from the shoulder lands 0.5 from
            // the rig's upper-arm joint.
            var leftRatio = foreArmLengthLeft / edgeLengthLeft;
            
            var rightRatio = foreArmLengthLeft / edgeLengthRight;
            
            var leftArmOrigin = humanoid.leftupperarm.entity.transform.position;
            var rightArmOrigin = humanoid.rightupperarm.entity.transform.position;

            var elbow_left = ((src.left_elbow - src.left_shoulder) * leftRatio) + leftArmOrigin;

            var elbow_right = ((src.right_elbow - src.right_shoulder) * rightRatio) + rightArmOrigin;

            var wrist_left = ((src.left_wrist - src.left_shoulder) * leftRatio) + leftArmOrigin;
            
            var wrist_right = ((src.right_wrist - src.right_shoulder) * rightRatio) + rightArmOrigin;

            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("leftUpperArm", leftArmOrigin, elbow_left);
                EntitiesGizmo.DrawLine("rightUpperArm", rightArmOrigin, elbow_right);
                EntitiesGizmo.DrawLine("leftLowerArm", elbow_left, wrist_left);
                EntitiesGizmo.DrawLine("rightLowerArm", elbow_right, wrist_right);
            }
            
            // The upper arm looks along the landmark shoulder-to-elbow direction, with the
            // hip-to-shoulder direction as up, plus a quarter turn about Y; that turn is +pi/2 on
            // the left and -pi/2 on the right.
            var targetLeftArmForward = QuaternionExtensions.LookRotation(src.left_elbow - src.left_shoulder, hipsForward);
            targetLeftArmForward = targetLeftArmForward * Quaternion.CreateFromAxisAngle(Vector3.UnitY, Mathf.PI / 2) * humanoid.referencePose.GetRotation(HumanBodyBone.LeftUpperArm);
            humanoid.leftupperarm.entity.transform.SetModelRotation(targetLeftArmForward);
            
            var lowerLFront = -Vector3.Normalize(src.left_shoulder - src.left_elbow);
            
            var lowerLFrontTarget = Vector3.Normalize(src.left_wrist - src.left_elbow);

            // Elbow bend is the angle between the upper-arm direction and the forearm direction.
            // It is set as a local rotation about Z, negative on the left and positive on the
            // right.
            float dot = Vector3Extensions.Angle(lowerLFront, lowerLFrontTarget);
            var quatBend = AngleAxis(-dot, Vector3.UnitZ);
            humanoid.leftlowerarm.entity.transform.SetLocalRotation(quatBend);

            // This must follow the forearm rotation, because the hand's position read here has to
            // reflect the new bend before the roll about the upper-arm axis is measured.
            lowerLFront = Vector3.Normalize(humanoid.leftlowerarm.entity.transform.position -
                                            humanoid.lefthand.entity.transform.position);
            
            lowerLFrontTarget = Vector3.Normalize(wrist_left - humanoid.leftlowerarm.entity.transform.position);
            
            var upperLeftLegAxis = Vector3.Normalize(humanoid.leftupperarm.entity.transform.position -
                                                     humanoid.leftlowerarm.entity.transform.position);

            float signed_angle = NumericsExtension.SignedAngle(-lowerLFront, lowerLFrontTarget, upperLeftLegAxis);
            humanoid.leftupperarm.entity.transform.SetModelRotation(Quaternion.CreateFromAxisAngle(upperLeftLegAxis, Mathf.Deg2Rad * signed_angle) * humanoid.leftupperarm.entity.transform.modelRotation);
            
            
            
            // The right arm repeats the left-side steps with the quarter turn and the bend sign
            // mirrored.
            var targetRightArmForward = QuaternionExtensions.LookRotation(src.right_elbow - src.right_shoulder, hipsForward);
            targetRightArmForward = targetRightArmForward * Quaternion.CreateFromAxisAngle(Vector3.UnitY, -Mathf.PI / 2) * humanoid.referencePose.GetRotation(HumanBodyBone.RightUpperArm);
            humanoid.rightupperarm.entity.transform.SetModelRotation(targetRightArmForward);
            
            var lowerRFront = -Vector3.Normalize(src.right_shoulder - src.right_elbow);
            
            var lowerRFrontTarget = Vector3.Normalize(src.right_wrist - src.right_elbow);

            dot = Vector3Extensions.Angle(lowerRFront, lowerRFrontTarget);
            quatBend = AngleAxis(dot, Vector3.UnitZ);
            humanoid.rightlowerarm.entity.transform.SetLocalRotation(quatBend);

            lowerRFront = Vector3.Normalize(humanoid.rightlowerarm.entity.transform.position -
                                            humanoid.righthand.entity.transform.position);
            
            lowerRFrontTarget = Vector3.Normalize(wrist_right - humanoid.rightlowerarm.entity.transform.position);
            
            var upperRightLegAxis = Vector3.Normalize(humanoid.rightupperarm.entity.transform.position -
                                                     humanoid.rightlowerarm.entity.transform.position);

            signed_angle = NumericsExtension.SignedAngle(-lowerRFront, lowerRFrontTarget, upperRightLegAxis);
            humanoid.rightupperarm.entity.transform.SetModelRotation(Quaternion.CreateFromAxisAngle(upperRightLegAxis, Mathf.Deg2Rad * signed_angle) * humanoid.rightupperarm.entity.transform.modelRotation);
            
        }

        /// <summary>
        /// Builds a look-at matrix from the normalized direction and up, extracts its rotation with
        /// Matrix4x4.Decompose, and returns the first two Euler angles in radians.
        /// </summary>
        private static Vector2 SphereCoords(Vector3 dir, Vector3 up)
        {
            Quaternion quaternion = QuaternionExtensions.LookRotation(dir, up);
            
            Vector3 vector3 = quaternion.ToEulerRad();
            Matrix4x4 matrix4x = Matrix4x4.CreateLookAt(Vector3.Zero, Vector3.Normalize(dir), up);
            Matrix4x4.Decompose(matrix4x, out var _, out quaternion, out var _);
            vector3 = quaternion.ToEulerRad();
            return new Vector2(vector3.X, vector3.Y);
        }
        
        /// <summary>
        /// Bends and spreads the fingers of each hand whose solve flag is set. Spread is measured
        /// in hand-local space, through the inverse of the stored hand matrix, so it is judged
        /// along the hand's own X axis. Bend uses world-space tip-to-base distances, which do not
        /// depend on that frame. Each SpreadFinger call on a side receives the index finger's bend
        /// value.
        /// </summary>
        private static void SolveFingers(HumanoidComponent humanoid, Components.LiveInput.MediaPipeComponent src)
        {
            if (src.doSolveLeftFingers)
            {
                Matrix4x4.Invert(src._leftHandTM, out Matrix4x4 inverse);

                Vector3 l_index_tip_localPosition = NumericsExtension.MultiplyPoint(inverse, src.left_hand_index_TIP);
                Vector3 l_middle_tip_localPosition =NumericsExtension.MultiplyPoint(inverse, src.left_hand_middle_TIP);
                Vector3 l_ring_tip_localPosition = NumericsExtension.MultiplyPoint(inverse, src.left_hand_ring_TIP);
                Vector3 l_pinky_tip_localPosition = NumericsExtension.MultiplyPoint(inverse, src.left_hand_pinky_TIP);
                Vector3 l_index_base_localPosition = NumericsExtension.MultiplyPoint(inverse, src.left_hand_index_CMC);
                Vector3 l_middle_base_localPosition = NumericsExtension.MultiplyPoint(inverse, src.left_hand_middle_CMC);
                Vector3 l_ring_base_localPosition = NumericsExtension.MultiplyPoint(inverse, src.left_hand_ring_CMC);
                Vector3 l_pinky_base_localPosition = NumericsExtension.MultiplyPoint(inverse, src.left_hand_pinky_CMC);

                // The reference lengths are passed by ref into fields of the source component, so
                // the longest length seen so far survives between calls.
                var lindexBendVal = BendFinger(humanoid, HumanBodyBone.LeftIndexProximal, HumanBodyBone.LeftIndexIntermediate, HumanBodyBone.LeftIndexDistal, src.left_hand_index_TIP,
                    src.left_hand_index_CMC, ref src._refLeftIndexLength
                );
                BendFinger(humanoid, HumanBodyBone.LeftMiddleProximal, HumanBodyBone.LeftMiddleIntermediate, HumanBodyBone.LeftMiddleDistal, src.left_hand_middle_TIP,
                    src.left_hand_middle_CMC, ref src._refLeftMiddleLength
                );
                BendFinger(humanoid, HumanBodyBone.LeftRingProximal, HumanBodyBone.LeftRingIntermediate, HumanBodyBone.LeftRingDistal, src.left_hand_ring_TIP,
                    src.left_hand_ring_CMC, ref src._refLeftRingLength
                );
                BendFinger(humanoid, HumanBodyBone.LeftLittleProximal, HumanBodyBone.LeftLittleIntermediate, HumanBodyBone.LeftLittleDistal, src.left_hand_pinky_TIP,
                    src.left_hand_pinky_CMC, ref src._refLeftPinkyLength
                );
                
                // Spread comes after bend because BendFinger overwrites the proximal bone's local
                // rotation and SpreadFinger composes onto it.
                SpreadFinger(humanoid, HumanBodyBone.LeftIndexProximal, l_index_base_localPosition, l_index_tip_localPosition, lindexBendVal);
                SpreadFinger(humanoid, HumanBodyBone.LeftMiddleProximal, l_middle_base_localPosition, l_middle_tip_localPosition, lindexBendVal);
                SpreadFinger(humanoid, HumanBodyBone.LeftRingProximal, l_ring_base_localPosition, l_ring_tip_localPosition, lindexBendVal);
                SpreadFinger(humanoid, HumanBodyBone.LeftLittleProximal, l_pinky_base_localPosition, l_pinky_tip_localPosition, lindexBendVal);
            }
            
            if (src.doSolveRightFingers)
            {
                Matrix4x4.Invert(src._rightHandTM, out Matrix4x4 inverse);

                Vector3 r_index_tip_localPosition = NumericsExtension.MultiplyPoint(inverse, src.right_hand_index_TIP);
                Vector3 r_middle_tip_localPosition =NumericsExtension.MultiplyPoint(inverse, src.right_hand_middle_TIP);
                Vector3 r_ring_tip_localPosition = NumericsExtension.MultiplyPoint(inverse, src.right_hand_ring_TIP);
                Vector3 r_pinky_tip_localPosition = NumericsExtension.MultiplyPoint(inverse, src.right_hand_pinky_TIP);
                Vector3 r_index_base_localPosition = NumericsExtension.MultiplyPoint(inverse, src.right_hand_index_CMC);
                Vector3 r_middle_base_localPosition = NumericsExtension.MultiplyPoint(inverse, src.right_hand_middle_CMC);
                Vector3 r_ring_base_localPosition = NumericsExtension.MultiplyPoint(inverse, src.right_hand_ring_CMC);
                Vector3 r_pinky_base_localPosition = NumericsExtension.MultiplyPoint(inverse, src.right_hand_pinky_CMC);

                var rindexBendVal = BendFinger(humanoid, HumanBodyBone.RightIndexProximal, HumanBodyBone.RightIndexIntermediate, HumanBodyBone.RightIndexDistal, src.right_hand_index_TIP,
                    src.right_hand_index_CMC, ref src._refRightIndexLength
                );
                BendFinger(humanoid, HumanBodyBone.RightMiddleProximal, HumanBodyBone.RightMiddleIntermediate, HumanBodyBone.RightMiddleDistal, src.right_hand_middle_TIP,
                    src.right_hand_middle_CMC, ref src._refRightMiddleLength
                );
                BendFinger(humanoid, HumanBodyBone.RightRingProximal, HumanBodyBone.RightRingIntermediate, HumanBodyBone.RightRingDistal, src.right_hand_ring_TIP,
                    src.right_hand_ring_CMC, ref src._refRightRingLength
                );
                BendFinger(humanoid, HumanBodyBone.RightLittleProximal, HumanBodyBone.RightLittleIntermediate, HumanBodyBone.RightLittleDistal, src.right_hand_pinky_TIP,
                    src.right_hand_pinky_CMC, ref src._refRightPinkyLength
                );

                SpreadFinger(humanoid, HumanBodyBone.RightIndexProximal, r_index_base_localPosition, r_index_tip_localPosition, rindexBendVal);
                SpreadFinger(humanoid, HumanBodyBone.RightMiddleProximal, r_middle_base_localPosition, r_middle_tip_localPosition, rindexBendVal);
                SpreadFinger(humanoid, HumanBodyBone.RightRingProximal, r_ring_base_localPosition, r_ring_tip_localPosition, rindexBendVal);
                SpreadFinger(humanoid, HumanBodyBone.RightLittleProximal, r_pinky_base_localPosition, r_pinky_tip_localPosition, rindexBendVal);
            }
            
        }

        /// <summary>
        /// Adds a sideways turn about the bone's local Z on top of its current local rotation. Its
        /// size comes from how far the tip sits from the base along hand-local X, rescaled from
        /// 0..0.2 to 0..70 degrees. A tip toward +X turns negative, a tip toward -X positive, and
        /// equal X leaves the rotation as it was.
        /// </summary>
        private static void SpreadFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone, Vector3 basePos, Vector3 tipPos, float bendValue)
        {
            float yRot = 0;
            if (tipPos.X > basePos.X)
                yRot = -Mathf.Rescalef(tipPos.X - basePos.X, 0, 0.2f, 0, 70);
            else if (tipPos.X < basePos.X)
                yRot = Mathf.Rescalef(basePos.X - tipPos.X, 0, 0.2f, 0, 70);
            
            var quat = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Mathf.Deg2Rad * yRot);
            var handBone = humanoid.GetBoneEntity(fingerBone).transform;
            handBone.SetLocalRotation(quat * handBone.localRotation);
        }

        /// <summary>
        /// Curls all three bones of a finger by the same angle about local X and returns that angle
        /// in degrees. The finger counts as fully open at half its longest recorded tip-to-base
        /// length and fully closed at zero length.
        /// </summary>
        private static float BendFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone1, HumanBodyBone fingerBone2, HumanBodyBone fingerBone3,
            Vector3 fingerTip, Vector3 fingerBase, ref float? refFingerLength)
        {
            var fingerLength = (fingerTip - fingerBase).Length();
            
            // The first call stores the current length, and later calls only ever raise the stored
            // value.
            if (refFingerLength == null || refFingerLength < fingerLength)
                refFingerLength = fingerLength;

            // Multiplication binds tighter than ??, so this is half the reference length; the
            // fallback of 1 applies only to a null reference, and the line above has already set
            // it.
            float bendVal = 0.5f * refFingerLength ?? 1;
            
            float lerpXVal = 0;
            // Example: reference 0.1 and current length 0.03 give bendVal 0.05 and a ratio of
            // (0.05 - 0.03) / 0.05 = 0.4, so the angle is -36. A length of 0.05 or more gives 0,
            // and a length of 0 gives -90.
            if (fingerLength < bendVal)
            {
                lerpXVal = -90.0f * Mathf.Clamp01((bendVal - fingerLength) / bendVal);
            }
            
            var quat = Quaternion.CreateFromAxisAngle(Vector3.UnitX, Mathf.Deg2Rad * lerpXVal);

            humanoid.GetBoneEntity(fingerBone1).transform.SetLocalRotation(quat);
            humanoid.GetBoneEntity(fingerBone2).transform.SetLocalRotation(quat);
            humanoid.GetBoneEntity(fingerBone3).transform.SetLocalRotation(quat);

            return lerpXVal;
        }
        
        /// <summary>
        /// Two-bone IK. It rotates bone1 so that bone2 sits at the solved bend point, then rotates
        /// bone2 so that bone3 reaches the target. A weight of 0 or below does nothing, and a
        /// weight under 1 scales both the target and the rotations.
        /// </summary>
        public static void IKSolve(TransformComponent bone1, TransformComponent bone2, TransformComponent bone3,
            Vector3 targetPosition, Vector3 bendNormal, float weight)
        {
            if (weight <= 0f) return;
            
            // Lerping from the current end position means a weight of 0.5 aims halfway between
            // where the chain ends and the requested target.
            targetPosition = Vector3.Lerp(bone3.position, targetPosition, weight);
            
            var direction = targetPosition - bone1.position;
            float directionMag = direction.Length();
            if (directionMag == 0) return;
            float sqrMag1 = (bone2.position - bone1.position).LengthSquared();
            float sqrMag2 = (bone3.position - bone2.position).LengthSquared();
            // bendNormal is the normal of the bend plane, so crossing it with the reach direction
            // gives the in-plane direction the middle joint should bulge toward.
            var cross = Vector3.Cross(direction, bendNormal);
            var solvedDirection = GetDirectionToBendPoint(direction, directionMag, cross, sqrMag1, sqrMag2);
            // Rotates bone1 so that its current segment lines up with the solved direction to the
            // bend point.
            var fromToRotation = FromToRotation(bone2.position - bone1.position, solvedDirection);
            if (weight < 1f) fromToRotation = Quaternion.Lerp(Quaternion.Identity, fromToRotation, weight);
            bone1.SetModelRotation(fromToRotation * bone1.rotation);
            // Rotates bone2 so that its segment points at the target from bone2's position after
            // the first rotation.
            var fromToRotation2 = FromToRotation(bone3.position - bone2.position, targetPosition - bone2.position);
            if (weight < 1f) fromToRotation2 = Quaternion.Lerp(Quaternion.Identity, fromToRotation2, weight);
            bone2.SetModelRotation(fromToRotation2 * bone2.rotation);
        }
        
        /// <summary>
        /// Same two-bone solve as IKSolve, with bones looked up on the humanoid and bendDir passed
        /// directly as the bend-plane up direction. Rotations are composed onto each bone's model
        /// rotation.
        /// </summary>
        public static void IKSolve2(HumanoidComponent humanoid, HumanBodyBone bone1, HumanBodyBone bone2, HumanBodyBone bone3,
            Vector3 targetPosition, Vector3 bendDir, float rollAngle, float weight)
        {
            if (weight <= 0f) return;
            

            var b1 = humanoid.GetBoneEntity(bone1).transform;
            var b2 = humanoid.GetBoneEntity(bone2).transform;
            var b3 = humanoid.GetBoneEntity(bone3).transform;

            targetPosition = Vector3.Lerp(b3.position, targetPosition, weight);
            
            var direction = targetPosition - b1.position;
            
            float directionMag = direction.Length();
            if (directionMag == 0) return;
            float sqrMag1 = (b2.position - b1.position).LengthSquared();
            float sqrMag2 = (b3.position - b2.position).LengthSquared();

            // Vector from bone1 to where the middle joint should be. Its length equals the first
            // segment when the target is in reach.
            var solvedDirection = GetDirectionToBendPoint(direction, directionMag, bendDir, sqrMag1, sqrMag2);
            
            EntitiesGizmo.DrawSphere("toBendPoint", solvedDirection, 0.05f);
            var parentHipRotation = humanoid.hip.entity.transform.localRotation;
            var fromToRotation = FromToRotation(b2.position - b1.position, solvedDirection);
            if (weight < 1f) fromToRotation = Quaternion.Lerp(Quaternion.Identity, fromToRotation, weight);
            b1.SetModelRotation(fromToRotation * b1.modelRotation);
            
            var fromToRotation2 = FromToRotation(b3.position - b2.position, targetPosition - b2.position);
            
            if (weight < 1f) fromToRotation2 = Quaternion.Lerp(Quaternion.Identity, fromToRotation2, weight);
            b2.SetModelRotation(fromToRotation2 * b2.modelRotation);
        }

        /// <summary>
        /// Places the middle joint by the law of cosines. bendDistance is how far along the reach
        /// direction it lies and bendHeight how far off that line. The local vector (0, bendHeight,
        /// bendDistance) is then rotated by the frame LookRotation builds from direction and
        /// bendDirection. Example: segments of length 1 and a reach of 1.414 give distance 0.707
        /// and height 0.707.
        /// </summary>
        private static Vector3 GetDirectionToBendPoint(Vector3 direction, float directionMag, Vector3 bendDirection,
            float sqrMag1, float sqrMag2)
        {
            float bendDistance = (directionMag * directionMag + (sqrMag1 - sqrMag2)) / 2f / directionMag;
            // Clamping at 0 makes an out-of-reach target give height 0, so the chain lies straight
            // along the reach direction.
            float bendHeight = (float) Math.Sqrt(Mathf.Clamp(sqrMag1 - bendDistance * bendDistance, 0.0f, float.PositiveInfinity));
            if (direction == Vector3.Zero) return Vector3.Zero;
            var toB = Vector3.Transform(new Vector3(0.0f, bendHeight, bendDistance),
                QuaternionExtensions.LookRotation(direction, bendDirection));
            return toB;
        }

        /// <summary>
        /// Rotation about the normalized cross product by the angle between the vectors. The two
        /// vectors must not be parallel, because their cross product then has zero length and
        /// cannot be normalized.
        /// </summary>
        public static Quaternion FromToRotation(Vector3 aFrom, Vector3 aTo)
        {
            Vector3 axis = Vector3.Cross(aFrom, aTo);
            float angle = Vector3Extensions.Angle(aFrom, aTo);
            return AngleAxis(angle, Vector3.Normalize(axis));
        }
        
        /// <summary>
        /// Quaternion for a turn of aAngle degrees about aAxis, which must be unit length. Example:
        /// 90 about Z gives half angle pi/4 and so (0, 0, 0.707, 0.707).
        /// </summary>
        public static Quaternion AngleAxis(float aAngle, Vector3 aAxis) {
            float rad = aAngle * (MathF.PI / 180f) * 0.5f;
            aAxis *= (float) Math.Sin(rad);
            return new Quaternion(aAxis.X, aAxis.Y, aAxis.Z, (float) Math.Cos(rad));
        }
        
        /// <summary>
        /// Angle at center between the rays to start and end, in degrees, with 57.29578 being
        /// 180/pi. Perpendicular rays give 90 and a straight line gives 180. Clamping the dot
        /// product keeps Acos in range, and neither endpoint may coincide with center.
        /// </summary>
        public static float Between3Points(Vector3 start, Vector3 center, Vector3 end)
        {
            var diff1 = start - center;
            var diff2 = end - center;

            var normDiff1 = diff1 / diff1.Magnitude();
            var normDiff2 = diff2 / diff2.Magnitude();


            var radians = (float) (Math.Acos(Mathf.Clamp(Vector3.Dot(normDiff1, normDiff2), -1, 1)) * 57.29578f);
            return radians;
        }

        /// <summary>
        /// Resolves both references and returns without changing the skeleton.
        /// </summary>
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var constrainedSkeleton = constrainedComponent.GetReferencedComponent(animatables);

            if (constrainedSkeleton == null)
            {
                return;
            }

            var src = mediaPipeDotsSource.GetReferencedComponent(animatables);
            
            if (src == null)
            {
                return;
            }
        }
        
        /// <summary>
        /// Slot 0 goes to the base class's skeleton reference, and slot 1 sets the dots source path
        /// and key directly. Any other index is logged and returns false.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    mediaPipeDotsSource.componentPath = componentpath;
                    mediaPipeDotsSource.animatableKey = animatablekey;
                    return true;
            }
            
            _logger.Information($"Index '{index}' is out of bounds");
            return false;
        }

        /// <summary>
        /// Mirror of SetComponentReference over the same slot numbers.
        /// </summary>
        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = mediaPipeDotsSource.componentPath;
                    animatablekey = mediaPipeDotsSource.animatableKey;
                    return true;
            }
            
            _logger.Information($"Index '{index}' is out of bounds");
            // Both out values are null whenever the index is not 0 or 1.
            componentpath = null;
            animatablekey = null;
            return false;
        }
        
        
    }
}
