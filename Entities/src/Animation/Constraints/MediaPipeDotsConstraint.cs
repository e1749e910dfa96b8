/*
 * Drives a MediaPipeDotsComponent from a MediaPipeComponent's landmark data as an animation
 * constraint, and holds a set of static solvers that pose a HumanoidComponent's bones from the
 * same landmarks. Execute resolves the constrained dots component (reference index 0) and the
 * source (index 1) and returns early if either is missing. It then either calls DrawLines in
 * free-movement mode or calls Run, which copies the landmarks, global hip position and head
 * rotation into the dots component. The humanoid solvers scale landmark offsets by the ratio of
 * rig limb length to tracked limb length, aim bones with LookRotation and two-bone IK, and
 * multiply in reference-pose rotations. Several of them keep state on the MediaPipeComponent
 * across frames: first-frame reference point triples, hand transform matrices, running maximum
 * finger lengths and the last knee directions.
 */
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using MessagePack;
using Serilog;
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;


namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Constraint whose constrained component is a MediaPipeDotsComponent and whose second
    /// reference is the MediaPipeComponent source. Only mediaPipeSource carries a MessagePack key.
    /// Every toggle below is marked IgnoreMember, so it is exposed for editing but not serialized.
    /// </summary>
    [MessagePackObject]
    public class MediaPipeDotsConstraint : ComponentConstraint<MediaPipeDotsComponent>
    {
        
        [IgnoreMember] private readonly ILogger _logger;
        
        /// <summary>
        /// Two references: index 0 is the constrained dots component handled by the base class, and
        /// index 1 is mediaPipeSource; SetComponentReference and GetComponentReference follow the
        /// same numbering.
        /// </summary>
        [IgnoreMember] public override int componentCount => 2;
        [IgnoreMember] public override string FriendlyName => $"MediaPipeDots";

        /// <summary>
        /// Serialized under the key "mediaPipeDots", even though it points at the
        /// MediaPipeComponent source rather than at the dots component.
        /// </summary>
        [Key("mediaPipeDots")]
        [ExposedProperty("MediaPipeDots")] 
        public ConstraintComponentReference<MediaPipeComponent> mediaPipeSource { get; set; } = new ConstraintComponentReference<MediaPipeComponent>();
        
        /// <summary>
        /// When set, Run draws a disc at each ankle, sized by that foot's contact flag.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Debug Draw")] 
        public bool debugDraw = false;
        
        /// <summary>
        /// Each lock flag turns its axis component of the vector Execute passes to Run into 0; an
        /// unlocked axis gives 1.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Lock X")] 
        public bool lockX = false;
        
        [IgnoreMember]
        [ExposedProperty("Lock Y")] 
        public bool lockY = false;
        
        [IgnoreMember]
        [ExposedProperty("Lock Z")] 
        public bool lockZ = false;
        
        /// <summary>
        /// Passed to Run as doSolveHeadAdvanced; in SolveSpineAndHead the same choice switches
        /// between the rigid-transform head fit and the ear-based head direction.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Solve Head Advanced")] 
        public bool doSolveHeadAdvanced = false;
        
        /// <summary>
        /// Passed to Run as doSolveHandsAdvanced; in SolveHands the same choice enables the
        /// rigid-transform hand fit.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Solve Hands Advanced")] 
        public bool doSolveHandsAdvanced = false;
        
        /// <summary>
        /// When set, Execute skips Run entirely and only calls DrawLines on the dots component, so
        /// no landmark, hip or head data is copied that frame.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Free Movement")] 
        public bool freeMovement = false;

        /// <summary>
        /// The logger is only used to report out-of-range indices in the component-reference
        /// accessors.
        /// </summary>
        public MediaPipeDotsConstraint()
        {
            _logger = Logger.GetLogger<MediaPipeDotsConstraint>();
        }

        /// <summary>
        /// Both references are resolved from the same animatables span each call; a missing dots
        /// component or a missing source ends the call with nothing changed.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            var mediaPipeDotsComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (mediaPipeDotsComponent == null)
                return;
            
            var src = mediaPipeSource.GetReferencedComponent(animatables);
            if (src == null) return;

            // The lock vector is built here, e.g. lockY alone gives (1, 0, 1).
            if (freeMovement)
            {
                mediaPipeDotsComponent.DrawLines();
            }
            else
                Run(
                    src,
                    mediaPipeDotsComponent, 
                    new Vector3(lockX ? 0 : 1,lockY ?  0 : 1, lockZ ? 0 :1),
                    doSolveHeadAdvanced, 
                    doSolveHandsAdvanced,
                    debugDraw);
        }

        /// <summary>
        /// Static so it can be driven without a constraint instance; every input comes through the
        /// parameters. The three Apply calls copy landmarks, hip and head rotation from src into
        /// the dots component.
        /// </summary>
        public static void Run(MediaPipeComponent src,  MediaPipeDotsComponent mediaPipeDotsComponent, Vector3 lockMult,
            bool doSolveHeadAdvanced, bool doSolveHandsAdvanced,
            bool debugDraw)
        {
            mediaPipeDotsComponent.ApplyLandMarksPositions(src.landmarks);
            mediaPipeDotsComponent.ApplyHipPosition(src.global_hip);
            mediaPipeDotsComponent.ApplyHeadRotation(src.headRotation);

            // The discs sit at the dots component's ankle positions, which were just updated
            // above. Radius is 0.15 when the source reports foot contact and 0.07 otherwise, blue
            // for the left foot and green for the right.
            if (debugDraw)
            {
                Entities.Persistence.EntitiesGizmo.DrawDisc("leftfoot", mediaPipeDotsComponent.left_ankle, src.left_foot_contact? 0.15f : 0.07f, Quaternion.Identity, (Vector4)EntityTypes.Color.Color.blue);
                Entities.Persistence.EntitiesGizmo.DrawDisc("rightfoot", mediaPipeDotsComponent.right_ankle, src.right_foot_contact? 0.15f : 0.07f, Quaternion.Identity, (Vector4)EntityTypes.Color.Color.green);
            }
        }
        
        /// <summary>
        /// Poses chest, neck and head. Each solved rotation is multiplied by that bone's
        /// reference-pose rotation before it is set as a model rotation.
        /// </summary>
        private static void SolveSpineAndHead(HumanoidComponent humanoid, MediaPipeComponent src, Vector3 lockMult,
            bool doSolveAdvanced, bool debugDraw)
        {
            // Hip midpoint and shoulder midpoint define the tracked spine; the rig's shoulder
            // midpoint and hip length give the reference spine length used only by the debug
            // block.
            var origin = Vector3.Lerp(src.left_hip, src.right_hip, 0.5f);
            var headPoint = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);
            var headPointRef = Vector3.Lerp(humanoid.rightshoulder.entity.transform.position,
                humanoid.leftshoulder.entity.transform.position, 0.5f);
            var refHipMag = (headPointRef - humanoid.hip.entity.transform.position).Length();
            var actHipMag = (headPoint - origin).Length();
            var spineUp = Vector3.Normalize(headPoint - origin);
            // Spine forward is the cross product of spine up and the right-to-left shoulder
            // direction, so it is perpendicular to both the spine and the shoulder line.
            var spineFwd = Vector3.Cross(Vector3.Normalize(headPoint - origin),
                Vector3.Normalize(src.left_shoulder - src.right_shoulder));
            var spineRot = QuaternionExtensions.LookRotation(spineFwd, spineUp);
            // Multiplying by the reference chest rotation makes the result relative to the rig's
            // rest orientation.
            spineRot *= humanoid.referencePose.GetRotation(HumanBodyBone.Chest, false);

            humanoid.chest.entity.transform.SetModelRotation(spineRot);

            // headUp is the ear midpoint, a position; headUp - headPoint is the upward neck
            // direction used below.
            var headUp = Vector3.Lerp(src.left_ear, src.right_ear, 0.5f);
            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("headUP", headPoint, headUp, EntityTypes.Color.Color.green);
                EntitiesGizmo.DrawLine("headUP", headPoint, headPoint + spineFwd, EntityTypes.Color.Color.blue);
                EntitiesGizmo.DrawLine("headUP", headPoint, origin, EntityTypes.Color.Color.red);
            }


            Quaternion headPointRotation;
            // Advanced mode fits a rigid transform from the nose and ear points captured on the
            // first frame to the current ones; otherwise the head is aimed from the neck direction
            // and shoulder line.
            if (doSolveAdvanced)
            {
                Vector3[] points2D =
                {
                    src.face_nose, src.face_left_ear, src.face_right_ear
                };
                // The reference triple is cached on src the first time, so every later frame
                // measures head rotation relative to that first pose until the field is cleared.
                if (src._refHeadPoints == null)
                {
                    src._refHeadPoints = new[]
                    {
                        src.face_nose, src.face_left_ear, src.face_right_ear
                    };
                }

                // The transform is stored in src.faceTM and read back as a quaternion from its
                // rotation part.
                src.faceTM.ComputeRigidTransform(src._refHeadPoints, points2D);
                headPointRotation = Quaternion.CreateFromRotationMatrix(src.faceTM);
            }
            else
            {
                // Neck forward is perpendicular to the shoulder-to-ear direction and the shoulder
                // line, mirroring how spineFwd is built.
                var nec_fwd = Vector3.Cross(headUp - headPoint,
                    Vector3.Normalize(src.left_shoulder - src.right_shoulder));
                headPointRotation = QuaternionExtensions.LookRotation(nec_fwd, headUp - headPoint);
            }

            // The neck takes 90% of the head rotation via Quaternion.Lerp from identity, which
            // returns a normalized blend.
            var neckQ = Quaternion.Lerp(Quaternion.Identity, headPointRotation, 0.9f)
                        * humanoid.referencePose.GetRotation(HumanBodyBone.Neck, false);



            humanoid.neck.entity.transform.SetModelRotation(neckQ);
            
            // The head gets the full rotation; neck and head are both set as model rotations, so
            // the head value does not stack on the neck's.
            headPointRotation *= humanoid.referencePose.GetRotation(HumanBodyBone.Head, false);
            humanoid.head.entity.transform.SetModelRotation(headPointRotation);
            if (debugDraw)
            {
                var diff = actHipMag / refHipMag;
                var pos = humanoid.hip.entity.transform.position;
                EntitiesGizmo.DrawLine("spine", pos, headPoint - origin + pos);
            }
        }

        /// <summary>
        /// Returns the foot of the perpendicular from q onto the line through p1 and p2. Example:
        /// p1 = (0,0,0), p2 = (0,2,0), q = (1,1,0) gives dir = (0,2,0), dot/|dir|² = 2/4 = 0.5,
        /// proj = (1,0,0), result (0,1,0).
        /// </summary>
        private static Vector3 PointOnLine(Vector3 p1, Vector3 p2, Vector3 q)
        {
            var dir = p2 - p1;
            var vec = q - p1;
            // proj is the component of vec perpendicular to dir; if p1 equals p2 the division is
            // 0/0 and the result is NaN.
            var proj = vec - Vector3.Multiply(dir, Vector3.Dot(vec, dir) / dir.LengthSquared());
            var onLine = q - proj;
            return onLine;
        }


        /// <summary>
        /// Places the knee and ankle targets in rig space and drives both legs with two-bone IK at
        /// weight 0.85, then aims both feet.
        /// </summary>
        private static void SolveLegs(HumanoidComponent humanoid, MediaPipeComponent src, bool debugDraw)
        {
            // Rig leg length is the sum of the lower-leg and foot local offsets, and it is
            // measured on the left leg for both sides.
            var leftLegMag = humanoid.leftlowerleg.entity.transform.localPosition.Length() +
                             humanoid.leftfoot.entity.transform.localPosition.Length();
            // These are scale factors, not lengths: rig length divided by tracked length, so
            // multiplying a landmark offset by them converts it to rig units.
            var refLeftLegMag = leftLegMag / src.GetLeftLegLength();
            var refRightLegMag = leftLegMag / src.GetRightLegLength();

            var origin = humanoid.leftupperleg.entity.transform.position;
            var origin2 = humanoid.rightupperleg.entity.transform.position;

            // Each target is the landmark offset from that side's hip, scaled, then placed at the
            // rig's upper-leg world position.
            var leftKneePos = (src.left_knee - src.left_hip) * refLeftLegMag + origin;
            var rightKneePos = (src.right_knee - src.right_hip) * refRightLegMag + origin2;

            var leftAnklePos = (src.left_ankle - src.left_hip) * refLeftLegMag + origin;
            var rightAnklePos = (src.right_ankle - src.right_hip) * refRightLegMag + origin2;


            //calc knee dir
            var legRotLeft = PointOnLine(src.left_hip, src.left_ankle, src.left_knee);
            // Knee direction points from the hip-to-ankle line out to the knee, i.e. the way the
            // knee bends away from a straight leg.
            var kneeDir = Vector3.Normalize(src.left_knee - legRotLeft);

            // Dot product of the thigh direction and the knee-to-heel direction; near 1 means the
            // leg is almost straight and the bend direction above is unreliable.
            var leftSlope = Vector3.Dot(
                Vector3.Normalize(src.left_knee - src.left_hip),
                Vector3.Normalize(src.left_heel - src.left_knee));
            // For a nearly straight leg the knee is pointed along the horizontal heel-to-toe
            // direction, blended 10% toward it from last frame's direction to damp jumps.
            if (leftSlope > 0.95f)
            {
                kneeDir = Vector3.Normalize(new Vector3(src.left_foot_index.X - src.left_ankle.X,
                    0,
                    src.left_foot_index.Z - src.left_ankle.Z));
                kneeDir = Vector3.Normalize(Vector3.Lerp(src.lastLeftKneeDir, kneeDir, 0.1f));
            }

            // Stored on src so the next frame's straight-leg blend starts from this frame's
            // direction.
            src.lastLeftKneeDir = kneeDir;

            // Upper leg, lower leg and foot are passed in outward order, as IKSolve2 requires.
            IKSolve2(
                humanoid,
                HumanBodyBone.LeftUpperLeg,
                HumanBodyBone.LeftLowerLeg,
                HumanBodyBone.LeftFoot,
                leftAnklePos, kneeDir, 0.85f);

            var legRotRight = PointOnLine(src.right_hip, src.right_ankle, src.right_knee);
            kneeDir = Vector3.Normalize(src.right_knee - legRotRight);

            var rightSlope = Vector3.Dot(
                Vector3.Normalize(src.right_knee - src.right_hip),
                Vector3.Normalize(src.right_heel - src.right_knee));
            // The right leg uses a stricter straightness threshold of 0.995.
            if (rightSlope > 0.995f)
            {
                kneeDir = Vector3.Normalize(new Vector3(src.right_foot_index.X - src.right_ankle.X,
                    0,
                    src.right_foot_index.Z - src.right_ankle.Z));
                kneeDir = Vector3.Normalize(Vector3.Lerp(src.lastRightKneeDir, kneeDir, 0.1f));
            }

            src.lastRightKneeDir = kneeDir;

            IKSolve2(
                humanoid,
                HumanBodyBone.RightUpperLeg,
                HumanBodyBone.RightLowerLeg,
                HumanBodyBone.RightFoot,
                rightAnklePos, kneeDir, 0.85f);

            //foot

            var rfAnkleDir = new Vector3(src.right_foot_index.X,
                src.right_foot_index.Y + 0.03f,
                src.right_foot_index.Z) -
                             src.right_heel;
            // Foot forward runs from heel to a point 0.03 above the toe, and foot up is the
            // ankle-to-knee direction.
            var pos = src.right_knee - src.right_ankle;
            var rfRot = QuaternionExtensions.LookRotation(rfAnkleDir, pos);
            rfRot *= humanoid.referencePose.GetRotation(HumanBodyBone.RightFoot, false);
            humanoid.rightfoot.entity.transform.SetModelRotation(rfRot);

            var lfAnkleDir = new Vector3(src.left_foot_index.X,
                src.left_foot_index.Y + 0.03f,
                src.left_foot_index.Z) -
                             src.left_heel;
            pos = src.left_knee - src.left_ankle;

            var lfRot = QuaternionExtensions.LookRotation(lfAnkleDir, pos);
            lfRot *= humanoid.referencePose.GetRotation(HumanBodyBone.LeftFoot, false);
            humanoid.leftfoot.entity.transform.SetModelRotation(lfRot);


            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("leftUpperLeg", leftKneePos, leftKneePos + src.lastLeftKneeDir);
            }
        }


        /// <summary>
        /// Poses only the right upper leg from spherical angles of the hip, knee and ankle
        /// landmarks, setting a local rotation built from separate X, Y and Z axis rotations.
        /// </summary>
        private static void SolveLegsKalido(HumanoidComponent humanoid, MediaPipeComponent src, bool debugDraw)
        {
            // modify right leg
            var leftU = GetSphericalCoords(src.right_hip, src.right_knee);
            var leftR = GetRelativeSphericalCoords(src.right_hip, src.right_knee, src.right_ankle);
            var rot = FindRotation(src.right_hip, src.left_hip);
            // Upper-leg angles: X from the hip-to-knee azimuth, Y from the relative knee angle
            // plus π, Z from the polar term plus the Z angle of the hip-to-hip line.
            var leftLeg = new Vector3(leftU.Item1, leftR.Item2 + MathF.PI, leftU.Item2 + rot.Z); //hip
            var rotation = new Vector3(-Math.Abs(leftR.Item1), 0, 0); //knee
            var r = RigLeg(leftLeg, rotation, true);


            var rightLegbone = humanoid.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform;
            var leftLegbone = humanoid.GetBoneEntity(HumanBodyBone.RightLowerLeg).transform;
            var footLegbone = humanoid.GetBoneEntity(HumanBodyBone.RightFoot).transform;
            // Angles are in radians here and are converted with Rad2Deg before building each axis
            // rotation; X is negated.
            var rotX = NumericsExtension.AngleAxis(-leftLeg.X * Mathf.Rad2Deg, new Vector3(1.0f, 0.0f, 0.0f));
            var rotY = NumericsExtension.AngleAxis(leftLeg.Y * Mathf.Rad2Deg, new Vector3(0.0f, 1.0f, 0.0f));
            var rotZ = NumericsExtension.AngleAxis(leftLeg.Z * Mathf.Rad2Deg, new Vector3(0.0f, 0.0f, 1.0f));
            // The product order X then Y then Z fixes how the three axis rotations compose.
            var q = rotX * rotY * rotZ;
            var q2 = NumericsExtension.AngleAxis(rotation.X * Mathf.Rad2Deg, new Vector3(0.0f, 0.0f, 1.0f));
            rightLegbone.SetLocalRotation(q);
        }

        /// <summary>
        /// Clamps normalized upper-leg angles and scales all angles by π to get radians. Upper X is
        /// limited to [0, π/2], Y to [-π/4, π/4], Z to [-π/2, π/2] plus 0.1 for the right side or
        /// minus 0.1 for the left; lower-leg angles are scaled without clamping.
        /// </summary>
        private static (Vector3, Vector3) RigLeg(Vector3 upperLeg, Vector3 lowerLeg, bool isRight)
        {
            var oppositeDirection = isRight ? 1 : -1;
            var newUpperLeg = new Vector3(
                Mathf.Clamp(upperLeg.X, 0, 0.5f) * MathF.PI,
                Mathf.Clamp(upperLeg.Y, -0.25f, 0.25f) * MathF.PI,
                Mathf.Clamp(upperLeg.Z, -0.5f, 0.5f) * MathF.PI + oppositeDirection * 0.1f
            );

            var newLowerLeg = new Vector3(lowerLeg.X * MathF.PI, lowerLeg.Y * MathF.PI, lowerLeg.Z * MathF.PI);
            return (newUpperLeg, newLowerLeg);
        }

        /// <summary>
        /// Each component is the angle of the a-to-b vector within one coordinate plane (ZX, ZY,
        /// XY), passed through NormalizeRadians, so every value is a fraction of π.
        /// </summary>
        private static Vector3 FindRotation(Vector3 a, Vector3 b)
        {
            return new Vector3(
                NormalizeRadians(Find2DAngle(a.Z, a.X, b.Z, b.X)),
                NormalizeRadians(Find2DAngle(a.Z, a.Y, b.Z, b.Y)),
                NormalizeRadians(Find2DAngle(a.X, a.Y, b.X, b.Y))
            );
        }

        /// <summary>
        /// atan2 of the second-axis difference over the first-axis difference, in radians within
        /// (-π, π].
        /// </summary>
        private static float Find2DAngle(float a1, float a2, float b1, float b2)
        {
            var b2a2 = b2 - a2;
            var b1a1 = b1 - a1;
            var angle = (float)Math.Atan2(b2a2, b1a1);
            return angle;
        }

        /// <summary>
        /// Folds an angle and returns it divided by π. Example: 3π/4 is ≥ π/2, becomes -5π/4, is
        /// then ≤ -π/2, becomes 3π/4 and then π - 3π/4 = π/4, returning 0.25.
        /// </summary>
        private static float NormalizeRadians(float radian)
        {
            // Inputs below π/2 and above -π/2 skip both branches, so 0.5 rad simply returns 0.5/π
            // ≈ 0.159.
            if (radian >= Mathf.HalfPI)
            {
                radian -= Mathf.PI * 2;
            }

            if (radian <= -Mathf.HalfPI)
            {
                radian += 2 * MathF.PI;
                radian = MathF.PI - radian;
            }

            return radian / MathF.PI;
        }

        /// <summary>
        /// Angles of the b-to-c segment relative to the a-to-b segment, as differences of their
        /// spherical coordinates. A zero-length segment divides by zero and gives NaN.
        /// </summary>
        private static (float, float) GetRelativeSphericalCoords(Vector3 a, Vector3 b, Vector3 c)
        {
            //returns spherical positional coords of b relative to a
            var vector1 = b - a;
            var vector2 = c - b;

            var v1 = Vector3.Divide(vector1, vector1.Length());
            var v2 = Vector3.Divide(vector2, vector2.Length());
            var s1 = ToSphericalCoords(v1);
            var s2 = ToSphericalCoords(v2);
            var rotX = s1.Item1 - s2.Item1;
            var rotZ = s1.Item2 - s2.Item2;
            var rotXN = NormalizeAngle(rotX);
            // The second angle is offset by π/2 before normalizing, so two collinear segments give
            // 0 for the first value and π/2 for the second.
            var rotZN = NormalizeAngle(rotZ + Mathf.HalfPI);

            return (rotXN, rotZN);
        }


        /// <summary>
        /// Direction from a to b in spherical form: the first value is the negated azimuth,
        /// normalized, minus π/2; the second is the normalized polar angle divided by π. The line
        /// printing the polar angle in degrees writes to standard output.
        /// </summary>
        private static (float, float) GetSphericalCoords(Vector3 a, Vector3 b)
        {
            //return spherical coords of b relative to a
            var vector1 = b - a;
            var v1 = Vector3.Divide(vector1, vector1.Length());
            var s1 = ToSphericalCoords(v1);
            var rotX = NormalizeAngle(-s1.Item1);
            var rotZ = NormalizeAngle(s1.Item2) / MathF.PI;
            Console.WriteLine(s1.Item2 * Mathf.Rad2Deg);
            return (NormalizeAngle(-s1.Item1) - Mathf.HalfPI, rotZ);
        }

        /// <summary>
        /// Azimuth atan2(Y, X) lies in (-π, π] and polar acos(Z/|v|) in [0, π]; a zero vector gives
        /// NaN.
        /// </summary>
        private static (float, float) ToSphericalCoords(Vector3 vector)
        {
            //convert to spherical coords
            return ((float)Math.Atan2(vector.Y, vector.X), (float)Math.Acos(vector.Z / vector.Length()));
        }

        /// <summary>
        /// Wraps to [-π, π] and then applies % π, so the result's magnitude is below π and both ±π
        /// map to 0. Example: 5 rad is above π, becomes 5 - 2π ≈ -1.283, and stays -1.283 after %
        /// π.
        /// </summary>
        private static float NormalizeAngle(float angleToNormalize)
        {
            // C# % keeps the sign of the dividend, so negative inputs stay negative here.
            var angle = angleToNormalize % (Mathf.PI * 2);
            angle = (angle > Mathf.PI) ? angle - (Mathf.PI * 2) : (angle < -Mathf.PI) ? (Mathf.PI * 2) + angle : angle;
            return angle % MathF.PI;
        }


        /// <summary>
        /// Computes a bend-normal for a three-joint limb. It blends between the limb's own bend
        /// plane and limbAxis carried along with the end-to-target rotation, and returns a unit
        /// vector perpendicular to the target direction.
        /// </summary>
        private static Vector3 CalculateKneeDir(Vector3 defaultKneeDir,
            Vector3 upperPos, Vector3 lowerPos, Vector3 endPos, Vector3 targetPos,
            bool flipAxis, Vector3 limbAxis)
        {
            var flipAxisMultiplier = flipAxis ? -1 : 1;
            // Calculate default knee dir
            var upperVec = upperPos - lowerPos;
            var lowerVec = lowerPos - endPos;
            var targetVec = targetPos - upperPos;
            var endVec = endPos - upperPos;

            // A NaN or near-zero target (squared length under 0.001) cannot define a plane, so the
            // caller's default comes back unchanged.
            if (float.IsNaN(targetVec.X) || targetVec.SqrMagnitude() < 0.001f)
                return defaultKneeDir;

            // Check the idle / extended lowerLeg knee direction
            var limbAngle = Vector3Extensions.Angle(upperVec, lowerVec);
            // The 15 and 30 thresholds read the angle in degrees. Below 15° the factor is 0 and
            // the axis-based direction wins; above 30° it is 1 and the limb's bend plane wins;
            // 22.5° gives 0.5.
            var extendedFactor = Mathf.InverseLerp(15, 30, limbAngle);
            var defaultDir = Vector3.Normalize(
                Vector3.Cross(
                    Vector3.Normalize(lowerVec),
                    Vector3.Normalize(upperVec))) * flipAxisMultiplier;

            // limbAxis is rotated by the rotation that takes the current end vector onto the
            // target vector, so it follows the limb toward the target.
            var dirFromAxis = (endVec.FromToRotation(targetVec)).MultiplyWithVector(limbAxis);
            var upperLen = upperVec.Magnitude();
            var angles = TrianglesFromLengths(targetVec.Magnitude(), upperLen, lowerVec.Magnitude());

            // If the bend-plane normal points against the axis direction, it is reflected about
            // it; for a unit-length limbAxis this flips its sign relative to dirFromAxis so the
            // blend below cannot cancel out.
            if (Vector3.Dot(defaultDir, dirFromAxis) < 0)
            {
                defaultDir = Vector3.Reflect(defaultDir, dirFromAxis);
            }

            var dir = Vector3.Normalize(Vector3.Lerp(dirFromAxis, defaultDir, extendedFactor));
            var cross = Vector3.Cross(targetVec, dir);
            // OrthoNormalize makes cross unit length and perpendicular to the target direction;
            // that is what is returned.
            Vector3Extensions.OrthoNormalize(ref targetVec, ref cross);

            return cross;
        }


        /// <summary>
        /// Given three side lengths, returns in degrees the angles opposite dA, dB and the third
        /// side (X, Y, Z). Example: dA = 5, dB = 3, dC = 4 gives 90, 36.87 and 53.13.
        /// </summary>
        public static Vector3 TrianglesFromLengths(float dA, float dB, float dC)
        {
            Vector3 gammaABOut;

            // If dA is longer than the other two together, the triangle collapses to a straight
            // line with 180° opposite dA.
            if (dB + dC < dA)
            {
                gammaABOut.X = 180;
                gammaABOut.Y = 0;
                gammaABOut.Z = 0;
            }
            else if (Mathf.Abs(dC - dB) > dA)
            {
                // When dB and dC differ by more than dA, the longer of the two is opposite a 180°
                // angle and the other angles are 0.
                gammaABOut.X = 0;

                if (dC < dB)
                {
                    gammaABOut.Y = 180;
                    gammaABOut.Z = 0;
                }
                else
                {
                    gammaABOut.Y = 0;
                    gammaABOut.Z = 180;
                }
            }
            else
            {
                // Only two angles come from the law of cosines; the third is whatever is left of
                // 180.
                var alpha = Angleof(dA, dB, dC); // opposite to sideA
                var beta = Angleof(dB, dA, dC); // opposite to sideB
                var gamma = 180.0f - alpha - beta; // Because there are 180 degrees in a triangle.

                gammaABOut.X = alpha;
                gammaABOut.Y = beta;
                gammaABOut.Z = gamma;
            }

            return gammaABOut;
        }


        /// <summary>
        /// Law of cosines for the angle opposite A, in degrees. The clamp keeps rounding errors
        /// from pushing the cosine outside [-1, 1], which would make Acos return NaN.
        /// </summary>
        private static float Angleof(float A, float B, float C)
        {
            var v = Mathf.Clamp((B * B + C * C - A * A) / (2 * B * C), -1f, 1f);
            return Mathf.Rad2Deg * (float)Math.Acos(v);
        }


        /// <summary>
        /// Replaces the Y-axis twist of a bone's local rotation with the Y twist of its
        /// reference-pose rotation, keeping the rest of the rotation.
        /// </summary>
        private static void DecomposeRotation(TransformComponent transformComponent, HumanoidComponent humanoid,
            HumanBodyBone bodyBone)
        {
            // Zeroing X and Z of the quaternion and normalizing leaves a pure rotation about Y; if
            // Y and W are both zero the normalize yields NaN.
            var rotation = transformComponent.localRotation;
            rotation.X = 0;
            rotation.Z = 0;
            rotation = Quaternion.Normalize(rotation);
            // Removing the Y part from the front leaves the remainder of the local rotation.
            var twist = rotation.Invert() * transformComponent.localRotation;

            var refRotation = humanoid.referencePose.GetRotation(bodyBone, false);
            var refRotationCopy = refRotation;
            refRotationCopy.X = 0;
            refRotationCopy.Z = 0;
            refRotationCopy = Quaternion.Normalize(refRotationCopy);

            // The reference's Y-only rotation is put back in front of the remainder, so the result
            // has the reference twist and the original's other rotation.
            twist = refRotationCopy * twist;
            transformComponent.localRotation = twist;
        }
        
        /// <summary>
        /// Updates the hand transform matrices when advanced solving is on, then, if
        /// src.doSolveHands is set, aims upper arms, bends forearms, twists upper arms to reach
        /// scaled wrist targets, and orients both hands.
        /// </summary>
        private static void SolveHands(HumanoidComponent humanoid, MediaPipeComponent src, bool doSolveAdvanced,
            bool debugDraw)
        {
            if (doSolveAdvanced)
            {
                Vector3[] points = { src.right_hand_wrist, src.right_hand_index_CMC, src.right_hand_pinky_CMC };
                // As with the head, the wrist and the index and pinky CMC points from the first
                // frame are cached on src and serve as the fixed reference for every later frame.
                if (src._refRightHandPoints == null)
                {
                    src._refRightHandPoints = new[]
                    {
                        src.right_hand_wrist, src.right_hand_index_CMC, src.right_hand_pinky_CMC
                    };
                }

                // _rightHandTM and _leftHandTM are also read by SolveFingers, so the fit runs even
                // when src.doSolveHands turns the rest of this method off.
                src._rightHandTM.ComputeRigidTransform(src._refRightHandPoints, points);
                points = new[] { src.left_hand_wrist, src.left_hand_index_CMC, src.left_hand_pinky_CMC };
                if (src._refLeftHandPoints == null)
                {
                    src._refLeftHandPoints = new[]
                    {
                        src.left_hand_wrist, src.left_hand_index_CMC, src.left_hand_pinky_CMC
                    };
                }
                src._leftHandTM.ComputeRigidTransform(src._refLeftHandPoints, points);
            }

            if (!src.doSolveHands)
                return;

            // fwd is the hip-to-shoulder spine direction and serves as the up hint when aiming the
            // upper arms.
            var origin = Vector3.Lerp(src.left_hip, src.right_hip, 0.5f);
            var back = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);
            var fwd = Vector3.Normalize(back - origin);

            // As in SolveLegs, rig arm length is measured on the left arm and divided by each
            // side's tracked hand length to get a scale factor.
            var leftArmMag = humanoid.leftlowerarm.entity.transform.localPosition.Length() +
                             humanoid.lefthand.entity.transform.localPosition.Length();
            var refLeftArmMag = leftArmMag / src.GetLeftHandLength();
            var refRightArmMag = leftArmMag / src.GetRightHandLength();

            var originUpperArmLeft = humanoid.leftupperarm.entity.transform.position;
            var originUpperArmRight = humanoid.rightupperarm.entity.transform.position;
            // Elbow and wrist targets are landmark offsets from the shoulder, scaled to rig size
            // and placed at the rig's upper-arm world position.
            var leftElbow = (src.left_elbow - src.left_shoulder) * refLeftArmMag + originUpperArmLeft;
            var rightElbow = (src.right_elbow - src.right_shoulder) * refRightArmMag + originUpperArmRight;
            var leftHand = (src.left_wrist - src.left_shoulder) * refLeftArmMag + originUpperArmLeft;
            var rightHand = (src.right_wrist - src.right_shoulder) * refRightArmMag + originUpperArmRight;

            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("leftUpperArm", originUpperArmLeft, leftElbow);
                EntitiesGizmo.DrawLine("rightUpperArm", originUpperArmRight, rightElbow);
                EntitiesGizmo.DrawLine("leftLowerArm", leftElbow, leftHand);
                EntitiesGizmo.DrawLine("rightLowerArm", rightElbow, rightHand);
            }


            // The upper arm looks along shoulder-to-elbow; the extra +90° about Y (-90° on the
            // right) and the reference rotation match the rig's bone axes.
            var LeftArmUpper = QuaternionExtensions.LookRotation(src.left_elbow - src.left_shoulder, fwd);
            humanoid.leftupperarm.entity.transform.SetModelRotation(
                LeftArmUpper * Quaternion.CreateFromAxisAngle(Vector3.UnitY, Mathf.HalfPI)
                             * humanoid.referencePose.GetRotation(HumanBodyBone.LeftUpperArm, false));
            // Elbow bend is the angle between the upper-arm direction continued through the elbow
            // and the elbow-to-wrist direction; 0 means a straight arm.
            var from = -Vector3.Normalize(src.left_shoulder - src.left_elbow);
            var to = Vector3.Normalize(src.left_wrist - src.left_elbow);
            var angle = Vector3Extensions.Angle(from, to);
            // The forearm bends about its local Z, negative on the left and positive on the right
            // for mirrored rigs.
            var Z = AngleAxis(-angle, Vector3.UnitZ);
            humanoid.leftlowerarm.entity.transform.SetLocalRotation(Z);
            // Measured after the bend has been applied: the current rig forearm direction and the
            // direction to the scaled wrist target.
            from = Vector3.Normalize(humanoid.leftlowerarm.entity.transform.position -
                                     humanoid.lefthand.entity.transform.position);
            to = Vector3.Normalize(leftHand - humanoid.leftlowerarm.entity.transform.position);
            var opositeUpper = Vector3.Normalize(humanoid.leftupperarm.entity.transform.position -
                                                 humanoid.leftlowerarm.entity.transform.position);
            // Signed angle about the upper arm's own axis between the rig's forearm and the target
            // forearm; rotating the upper arm by it swings the hand toward the target. 0.0174533
            // is the degrees-to-radians factor.
            var angleUpper = NumericsExtension.SignedAngle(-from, to, opositeUpper);
            humanoid.leftupperarm.entity.transform.SetModelRotation(
                Quaternion.CreateFromAxisAngle(
                    opositeUpper, 0.0174533f * angleUpper) * humanoid.leftupperarm.entity.transform.modelRotation);



            // Right arm repeats the left-arm steps with mirrored signs.
            var RightArmUpper = QuaternionExtensions.LookRotation(src.right_elbow - src.right_shoulder, fwd);
            humanoid.rightupperarm.entity.transform.SetModelRotation(
                RightArmUpper * Quaternion.CreateFromAxisAngle(Vector3.UnitY, -Mathf.HalfPI) *
                humanoid.referencePose.GetRotation(HumanBodyBone.RightUpperArm, false));
            from = -Vector3.Normalize(src.right_shoulder - src.right_elbow);
            to = Vector3.Normalize(src.right_wrist - src.right_elbow);
            angle = Vector3Extensions.Angle(from, to);
            Z = AngleAxis(angle, Vector3.UnitZ);
            humanoid.rightlowerarm.entity.transform.SetLocalRotation(Z);
            from = Vector3.Normalize(humanoid.rightlowerarm.entity.transform.position -
                                     humanoid.righthand.entity.transform.position);
            to = Vector3.Normalize(rightHand - humanoid.rightlowerarm.entity.transform.position);
            opositeUpper = Vector3.Normalize(humanoid.rightupperarm.entity.transform.position -
                                             humanoid.rightlowerarm.entity.transform.position);
            angleUpper = NumericsExtension.SignedAngle(-from, to, opositeUpper);
            humanoid.rightupperarm.entity.transform.SetModelRotation(
                Quaternion.CreateFromAxisAngle(
                    opositeUpper, 0.0174533f * angleUpper) * humanoid.rightupperarm.entity.transform.modelRotation);


            // Default hand orientation looks along pinky-to-index with the forearm direction as
            // up, plus a 90° roll about Z (-90° on the left).
            var rHandAxis = src.right_index - src.right_pinky;
            var userhandAxis = rightHand - rightElbow;

            var dir = QuaternionExtensions.LookRotation(rHandAxis, userhandAxis)
                      * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Mathf.HalfPI);

            // Advanced mode discards the look-based value and uses the rotation of the fitted hand
            // matrix, corrected by the reference rotation of the hand relative to the forearm and
            // an extra rotation about Y.
            if (doSolveAdvanced)
            {
                dir = Quaternion.CreateFromRotationMatrix(src._rightHandTM);
                var q = humanoid.referencePose.GetRotation(HumanBodyBone.RightLowerArm, false).Invert()
                        * humanoid.referencePose.GetRotation(HumanBodyBone.RightHand, false);
                q = Quaternion.CreateFromAxisAngle(Vector3.UnitY, -90) * q;
                dir *= q;
            }
            else
            {
                dir *= humanoid.referencePose.GetRotation(HumanBodyBone.RightHand, false);
            }
            
            humanoid.righthand.entity.transform.SetModelRotation(dir);

            // The left hand mirrors the right-hand steps.
            var lHandAxis = src.left_index - src.left_pinky;
            var lhandAxis = leftHand - leftElbow;

            var handDir = QuaternionExtensions.LookRotation(lHandAxis, lhandAxis)
                          * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -Mathf.HalfPI);

            if (doSolveAdvanced)
            {
                handDir = Quaternion.CreateFromRotationMatrix(src._leftHandTM);
                var q = humanoid.referencePose.GetRotation(HumanBodyBone.LeftLowerArm, false).Invert()
                        * humanoid.referencePose.GetRotation(HumanBodyBone.LeftHand, false);
                q = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 90) * q;
                handDir *= q;
            }
            else
            {
                handDir *= humanoid.referencePose.GetRotation(HumanBodyBone.LeftHand, false);
            }
                          
            humanoid.lefthand.entity.transform.SetModelRotation(handDir);
        }
        
        /// <summary>
        /// Returns the X and Y Euler angles, in radians, of the rotation decomposed from a view
        /// matrix that looks from the origin along dir with the given up vector.
        /// </summary>
        private static Vector2 SphereCoords(Vector3 dir, Vector3 up)
        {
            var lookRotation = QuaternionExtensions.LookRotation(dir, up);
            var globalEuler = lookRotation.ToEulerRad();

            Matrix4x4 Direction = Matrix4x4.CreateLookAt(Vector3.Zero, Vector3.Normalize(dir), up);
            Matrix4x4.Decompose(Direction, out _, out lookRotation, out _);
            globalEuler = lookRotation.ToEulerRad();
            return new Vector2(globalEuler.X, globalEuler.Y);
        }
        
        /// <summary>
        /// For each side whose doSolve flag is set, bends every finger from its tip-to-base
        /// distance and then adds a sideways spread measured in the hand's local frame.
        /// </summary>
        private static void SolveFingers(HumanoidComponent humanoid, MediaPipeComponent src)
        {
            if (src.doSolveLeftFingers)
            {
                // The inverse hand matrix brings world landmarks into hand-local space.
                // Matrix4x4.Invert fills the output with NaN when the matrix cannot be inverted,
                // which would make every local point NaN.
                Matrix4x4.Invert(src._leftHandTM, out var iLeftHandTm);
                var lif = iLeftHandTm.MultiplyPoint(src.left_hand_index_TIP);
                var lmf = iLeftHandTm.MultiplyPoint(src.left_hand_middle_TIP);
                var lrf = iLeftHandTm.MultiplyPoint(src.left_hand_ring_TIP);
                var lpf = iLeftHandTm.MultiplyPoint(src.left_hand_pinky_TIP);

                var lifmcp = iLeftHandTm.MultiplyPoint(src.left_hand_index_CMC);
                var lmfmcp = iLeftHandTm.MultiplyPoint(src.left_hand_middle_CMC);
                var lrfmcp = iLeftHandTm.MultiplyPoint(src.left_hand_ring_CMC);
                var lpfmcp = iLeftHandTm.MultiplyPoint(src.left_hand_pinky_CMC);

                // BendFinger overwrites each bone's local rotation, so the SpreadFinger calls must
                // run after it, since they multiply onto that rotation. The index finger's bend
                // value is passed to all four spreads.
                var spread = BendFinger(humanoid, HumanBodyBone.LeftIndexProximal, HumanBodyBone.LeftIndexIntermediate, HumanBodyBone.LeftIndexDistal,
                    src.left_hand_index_TIP, src.left_hand_index_CMC, ref src._refLeftIndexLength);

                BendFinger(humanoid, HumanBodyBone.LeftMiddleProximal, HumanBodyBone.LeftMiddleIntermediate, HumanBodyBone.LeftMiddleDistal,
                    src.left_hand_middle_TIP, src.left_hand_middle_CMC, ref src._refLeftMiddleLength);

                BendFinger(humanoid, HumanBodyBone.LeftRingProximal, HumanBodyBone.LeftRingIntermediate, HumanBodyBone.LeftRingDistal,
                    src.left_hand_ring_TIP, src.left_hand_ring_CMC, ref src._refLeftRingLength);

                BendFinger(humanoid, HumanBodyBone.LeftLittleProximal, HumanBodyBone.LeftLittleIntermediate, HumanBodyBone.LeftLittleDistal,
                    src.left_hand_pinky_TIP, src.left_hand_pinky_CMC, ref src._refLeftPinkyLength);

                // Spread Fingers (only with referencePose)
                // left
                SpreadFinger(humanoid, HumanBodyBone.LeftIndexProximal, lifmcp, lif, spread);
                // Each finger compares its hand-local tip against its own base point.
                SpreadFinger(humanoid, HumanBodyBone.LeftMiddleProximal, lmfmcp, lmf, spread);
                SpreadFinger(humanoid, HumanBodyBone.LeftRingProximal, lrfmcp, lrf, spread);
                SpreadFinger(humanoid, HumanBodyBone.LeftLittleProximal, lpfmcp, lpf, spread);
            }

            if (src.doSolveRightFingers)
            {
                Matrix4x4.Invert(src._rightHandTM, out var iRightHandTM);
                var rif = iRightHandTM.MultiplyPoint(src.right_hand_index_TIP);
                var rmf = iRightHandTM.MultiplyPoint(src.right_hand_middle_TIP);
                var rrf = iRightHandTM.MultiplyPoint(src.right_hand_ring_TIP);
                var rpf = iRightHandTM.MultiplyPoint(src.right_hand_pinky_TIP);

                var rifcmc = iRightHandTM.MultiplyPoint(src.right_hand_index_CMC);
                var rmfcmc = iRightHandTM.MultiplyPoint(src.right_hand_middle_CMC);
                var rrfcmc = iRightHandTM.MultiplyPoint(src.right_hand_ring_CMC);
                var rpfcmc = iRightHandTM.MultiplyPoint(src.right_hand_pinky_CMC);

                var spread = BendFinger(humanoid, HumanBodyBone.RightIndexProximal, HumanBodyBone.RightIndexIntermediate, HumanBodyBone.RightIndexDistal,
                    src.right_hand_index_TIP, src.right_hand_index_CMC, ref src._refRightIndexLength);

                BendFinger(humanoid, HumanBodyBone.RightMiddleProximal, HumanBodyBone.RightMiddleIntermediate, HumanBodyBone.RightMiddleDistal,
                    src.right_hand_middle_TIP, src.right_hand_middle_CMC, ref src._refRightMiddleLength);

                BendFinger(humanoid, HumanBodyBone.RightRingProximal, HumanBodyBone.RightRingIntermediate, HumanBodyBone.RightRingDistal,
                    src.right_hand_ring_TIP, src.right_hand_ring_CMC, ref src._refRightRingLength);

                BendFinger(humanoid, HumanBodyBone.RightLittleProximal, HumanBodyBone.RightLittleIntermediate, HumanBodyBone.RightLittleDistal,
                    src.right_hand_pinky_TIP, src.right_hand_pinky_CMC, ref src._refRightPinkyLength);

                // Spread Fingers (only with referencePose)
                // right
                SpreadFinger(humanoid, HumanBodyBone.RightIndexProximal, rifcmc, rif, spread);
                SpreadFinger(humanoid, HumanBodyBone.RightMiddleProximal, rmfcmc, rmf, spread);
                SpreadFinger(humanoid, HumanBodyBone.RightRingProximal, rrfcmc, rrf, spread);
                SpreadFinger(humanoid, HumanBodyBone.RightLittleProximal, rpfcmc, rpf, spread);
            }
        }

        /// <summary>
        /// Rotates a finger's base bone about local Z by an angle from the tip's sideways
        /// (hand-local X) offset from its base, stacking it on the rotation already set.
        /// </summary>
        private static void SpreadFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone, Vector3 basePos,
            Vector3 tipPos, float bendValue)
        {
            var spreadAngle = 0f;

            // Offsets from 0 to 0.2 map to 0–70°, clamped; a tip to +X of its base gives a
            // negative angle. Example: 0.05 toward +X gives t = 0.25 and -17.5°.
            if (tipPos.X > basePos.X)
                spreadAngle = -Rescalef(tipPos.X - basePos.X, 0, 0.2f, 0, 70);
            else if (tipPos.X < basePos.X)
                spreadAngle = Rescalef(basePos.X - tipPos.X, 0, 0.2f, 0, 70);

            var bone = humanoid.GetBoneEntity(fingerBone).transform;
            // Pre-multiplying applies the spread on top of the bend BendFinger set just before.
            var axisRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Mathf.Deg2Rad * spreadAngle);
            bone.SetLocalRotation(axisRotation * bone.localRotation);
        }

        /// <summary>
        /// Linear remap with t clamped to [0, 1], so the output never leaves the out range.
        /// Example: (0.3, 0, 0.2, 0, 70) clamps t to 1 and returns 70.
        /// </summary>
        private static float Rescalef(float value, float minValue, float maxValue, float outMinValue, float outMaxValue)
        {
            var t = Mathf.Clamp01((value - minValue) / (maxValue - minValue));
            return Mathf.Lerp(outMinValue, outMaxValue, t);
        }

        /// <summary>
        /// Curls all three phalanges by the same angle about local X, based on how short the
        /// tip-to-base distance is compared with the longest distance seen, and returns that angle
        /// in degrees (0 to -90).
        /// </summary>
        private static float BendFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone1,
            HumanBodyBone fingerBone2,
            HumanBodyBone fingerBone3,
            Vector3 fingerTip,
            Vector3 fingerBase, ref float? refFingerLength)
        {
            var magFinger = (fingerTip - fingerBase).Length();
            // refFingerLength is a ref to a field on src, so the maximum persists across frames
            // and only ever grows; the first call seeds it with the current length.
            if (refFingerLength == null || refFingerLength < magFinger)
                refFingerLength = magFinger;
            // Curling starts only below half the maximum length; at or above it the finger stays
            // straight at 0°.
            var maxMag = 0.5f * (refFingerLength ?? 1f);
            var min = maxMag;

            var angleX = 0f;
            if (magFinger < min)
            {
                // Example: maximum 0.1, threshold 0.05, current 0.03 gives (0.05 - 0.03)/0.05 =
                // 0.4 and an angle of -36°.
                angleX = -90 * Mathf.Clamp01((min - magFinger) / min);
            }

            var fingerRot = Quaternion.CreateFromAxisAngle(Vector3.UnitX, Mathf.Deg2Rad * angleX);

            // Local rotations are set rather than combined, so any earlier local rotation on these
            // bones is replaced.
            humanoid.GetBoneEntity(fingerBone1).transform.SetLocalRotation(fingerRot);
            humanoid.GetBoneEntity(fingerBone2).transform.SetLocalRotation(fingerRot);
            humanoid.GetBoneEntity(fingerBone3).transform.SetLocalRotation(fingerRot);

            return angleX;
        }

        /// <summary>
        /// Two-bone IK over transforms in outward order (bone1 at the root, bone3 the end).
        /// bendNormal is crossed with the reach direction to get the bend hint. Weight blends both
        /// the target and the applied rotations.
        /// </summary>
        public static void IKSolve(TransformComponent bone1, TransformComponent bone2, TransformComponent bone3,
            Vector3 targetPosition, Vector3 bendNormal, float weight)
        {
            // Bone ordering outwards of this component is important here;
            // [0] == upper arm
            // [1] == lower arm
            // [2] == hand
            if (weight <= 0)
                return;

            // At weight 0.5 the target is halfway between the current end position and the
            // requested one.
            targetPosition = Vector3.Lerp(bone3.position, targetPosition, weight);

            var direction = targetPosition - bone1.position;
            var directionMag = direction.Length();

            // Zero reach distance would divide by zero in GetDirectionToBendPoint, so the bones
            // are left as they are.
            if (directionMag == 0)
                return;

            var sqrMag1 = (bone2.position - bone1.position).LengthSquared();
            var sqrMag2 = (bone3.position - bone2.position).LengthSquared();

            // The bend hint is perpendicular to both the reach direction and bendNormal.
            var bendDirection = Vector3.Cross(direction, bendNormal);
            var directionToBendPoint =
                GetDirectionToBendPoint(direction, directionMag, bendDirection, sqrMag1, sqrMag2);

            // Rotates bone1 so its vector to bone2 points at the computed bend point; with weight
            // below 1 the rotation is blended from identity.
            var from = FromToRotation(bone2.position - bone1.position, directionToBendPoint);
            if (weight < 1)
                from = Quaternion.Lerp(Quaternion.Identity, from, weight);
            bone1.SetModelRotation(from * bone1.rotation);

            // Computed after bone1 has been set, from the positions at that point, so it aims
            // bone2's segment at the target from where bone1's rotation left it.
            var to = FromToRotation(bone3.position - bone2.position, targetPosition - bone2.position);
            if (weight < 1)
                to = Quaternion.Lerp(Quaternion.Identity, to, weight);
            bone2.SetModelRotation(to * bone2.rotation);
        }

        /// <summary>
        /// Same two-bone IK as IKSolve, but bones are looked up on the humanoid by HumanBodyBone,
        /// bendDir is used directly as the bend hint, and rotations are applied on top of
        /// modelRotation.
        /// </summary>
        public static void IKSolve2(HumanoidComponent humanoid, HumanBodyBone bone1, HumanBodyBone bone2,
            HumanBodyBone bone3,
            Vector3 targetPosition, Vector3 bendDir, float weight)
        {
            // Bone ordering outwards of this component is important here;
            // [0] == upper arm
            // [1] == lower arm
            // [2] == hand
            if (weight <= 0)
                return;

            var b1 = humanoid.GetBoneEntity(bone1).transform;
            var b2 = humanoid.GetBoneEntity(bone2).transform;
            var b3 = humanoid.GetBoneEntity(bone3).transform;

            // With SolveLegs' weight of 0.85 the target sits 85% of the way from the current foot
            // position to the ankle target.
            targetPosition = Vector3.Lerp(b3.position, targetPosition, weight);

            var direction = targetPosition - b1.position;
            var directionMag = direction.Length();

            if (directionMag == 0)
                return;

            var sqrMag1 = (b2.position - b1.position).LengthSquared();
            var sqrMag2 = (b3.position - b2.position).LengthSquared();

            // The upper bone is aimed at the bend point and the lower bone at the target, in that
            // order, as in IKSolve.
            var directionToBendPoint =
                GetDirectionToBendPoint(direction, directionMag, bendDir, sqrMag1, sqrMag2);

            var from = FromToRotation(b2.position - b1.position, directionToBendPoint);
            var fromEuler = from.ToEuler();
            if (weight < 1)
                from = Quaternion.Lerp(Quaternion.Identity, from, weight);
            var fromEulerW = from.ToEuler();

            b1.SetModelRotation(from * b1.modelRotation);

            var to = FromToRotation(b3.position - b2.position, targetPosition - b2.position);
            var toEuler = to.ToEuler();
            if (weight < 1)
                to = Quaternion.Lerp(Quaternion.Identity, to, weight);
            var toEulerW = to.ToEuler();

            b2.SetModelRotation(to * b2.modelRotation);
        }

        /// <summary>
        /// Returns the vector from the root joint to the middle joint, whose segments have squared
        /// lengths sqrMag1 and sqrMag2, for reaching a target directionMag away. The result lies in
        /// the plane of direction and bendDirection.
        /// </summary>
        private static Vector3 GetDirectionToBendPoint(Vector3 direction, float directionMag, Vector3 bendDirection,
            float sqrMag1, float sqrMag2)
        {
            // Law of cosines: x is the distance along the reach direction to the foot of the
            // perpendicular from the middle joint. Example: both segments 1 and reach 1 give x =
            // 0.5 and y = √0.75 ≈ 0.866.
            var x = ((directionMag * directionMag) + (sqrMag1 - sqrMag2)) / 2 / directionMag;
            // Out of reach (e.g. segments 1 and 1, reach 3 gives x = 1.5), sqrMag1 - x² is
            // negative, the clamp makes y = 0, and the bone points straight at the target.
            var y = (float)Math.Sqrt(Mathf.Clamp(sqrMag1 - x * x, 0, float.PositiveInfinity));

            // Callers already return on zero reach before getting here, since x divides by
            // directionMag above.
            if (direction == Vector3.Zero)
                return Vector3.Zero;

            // In the LookRotation frame Z runs along the reach direction and Y toward the bend
            // hint, so (0, y, x) places the middle joint on the bend side.
            return Vector3.Transform(new Vector3(0, y, x), QuaternionExtensions.LookRotation(direction, bendDirection));
        }

        /// <summary>
        /// Rotation about the axis perpendicular to both vectors, by the angle between them.
        /// Parallel or opposite inputs give a zero cross product, and normalizing it yields NaN
        /// components.
        /// </summary>
        public static Quaternion FromToRotation(Vector3 aFrom, Vector3 aTo)
        {
            var axis = Vector3.Cross(aFrom, aTo);
            var angle = Vector3Extensions.Angle(aFrom, aTo);
            return AngleAxis(angle, Vector3.Normalize(axis));
        }


        /// <summary>
        /// Builds a quaternion from an angle in degrees and an axis assumed to be unit length.
        /// Example: 90° about Z gives half-angle π/4 and (0, 0, 0.7071, 0.7071).
        /// </summary>
        public static Quaternion AngleAxis(float aAngle, Vector3 aAxis)
        {
            var rad = aAngle * Mathf.Deg2Rad * 0.5f;
            aAxis *= (float)Math.Sin(rad);
            return new Quaternion(aAxis.X, aAxis.Y, aAxis.Z, (float)Math.Cos(rad));
        }

        /// <summary>
        /// Resolves both references and returns if either is missing; no bone or dot state is
        /// changed here.
        /// </summary>
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var mediaPipeDotsComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (mediaPipeDotsComponent == null)
                return;

            var src = mediaPipeSource.GetReferencedComponent(animatables);
            if (src == null) return;
        }

        /// <summary>
        /// Index 0 is delegated to the base class for the constrained component; index 1 writes the
        /// path and key into mediaPipeSource.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            //Add here if any ComponentContraints with more than 1 ComponentReference is inlcuded
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    mediaPipeSource.componentPath = componentpath;
                    mediaPipeSource.animatableKey = animatablekey;
                    return true;
            }

            // Any other index is logged and reported as failure.
            _logger.Information($"Index '{index}' is out of bounds");
            return false;
        }

        /// <summary>
        /// Mirrors SetComponentReference's numbering for reading references back.
        /// </summary>
        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = mediaPipeSource.componentPath;
                    animatablekey = mediaPipeSource.animatableKey;
                    return true;
            }

            _logger.Information($"Index '{index}' is out of bounds");
            // The out parameters must be assigned on every path, so unknown indices get nulls
            // alongside false.
            componentpath = null;
            animatablekey = null;
            return false;
        }
    }
}
