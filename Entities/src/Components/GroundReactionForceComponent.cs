/*
 * Estimates the ground reaction force of a segmented body from the motion of its centre-of-mass
 * marker entities, and shows it as one arrow per foot. InitEntity collects the marker transforms
 * and the two arrow transforms, so it must run before Handle. Each Handle call differentiates
 * every marker position twice over time and sums mass times (acceleration plus gravity) into one
 * total force. It passes that force, the mass-weighted centre and the foot positions to
 * ProcessGroundReactionForces, which splits the force between the feet by contact and moves the
 * arrows. Each call that Handle does not skip appends one entry to all three recorded lists, which
 * WriteForcesToCSV writes out row by row.
 */
using MessagePack;
using Serilog;
using EntityMathematics.Extensions;
using Entities.Abstractions.Helper;
using Entities.Enumerators;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Entities.Components
{
    public class GroundReactionForceComponent : EntityComponent
    {
        [IgnoreMember] private Entity[] Entities;
        /// <summary>
        /// Filled by InitEntity and iterated by Handle, so Handle cannot run before InitEntity.
        /// </summary>
        [IgnoreMember] private TransformComponent[] TransformComponents;

        [IgnoreMember] private TransformComponent RightFootForceArrow;
        [IgnoreMember] private TransformComponent LeftFootForceArrow;

        [IgnoreMember] public bool RecordArrowTransforms { get; set; } = false;
        
        [IgnoreMember] private bool[] RightFootLocks;
        [IgnoreMember] private bool[] LeftFootLocks;

        [IgnoreMember] private readonly Serilog.ILogger _logger;

        [IgnoreMember] private bool OnlyOnContact = true;

        public GroundReactionForceComponent()
        {
            this._logger = global::Entities.Abstractions.Helper.Logger.GetLogger<GroundReactionForceComponent>();
        }   

        [IgnoreMember]
        public override string FriendlyName
        {
            get => "Ground Reaction Force";
        }

        public override void InitEntity(Entity entity)
        {
            base.InitEntity(entity);
            AllEntitiesInHierarchyEnumerable allEntities = new AllEntitiesInHierarchyEnumerable(entity);
            // Any entity whose name contains "COM" anywhere becomes a segment, and its name must
            // also be a key of segmentMass, or the lookup in Handle throws from the third call on.
            this.Entities = allEntities.Where(x => x.name.Contains("COM")).ToArray();
            TransformComponents = Entities.Select(x => x.transform).ToArray();
            // Both arrow entities must exist, because FirstOrDefault returns null when no name
            // matches and reading .transform on it throws.
            RightFootForceArrow = allEntities.FirstOrDefault(x => x.name == "Right_GroundReactionForce").transform;
            LeftFootForceArrow = allEntities.FirstOrDefault(x => x.name == "Left_GroundReactionForce").transform;
        }

        public void Init()
        {

        }

        public void SetFootLocks(bool[] rightFootLocks, bool[] leftFootLocks)
        {
            this.RightFootLocks = rightFootLocks;
            this.LeftFootLocks = leftFootLocks;
        }

        public void WriteForcesToCSV(String fileName = "GroundReactionForces")
        {
            var csv = new StringBuilder();
            // Each heading is followed by three commas, so it spans the X, Y and Z columns of its
            // vector in every data row.
            csv.Append("Right_GroundReactionForce").Append(",,,");
            csv.Append("Left_GroundReactionForce").Append(",,,");
            csv.Append("GroundReactionForce").Append(",,,");
            // Numbers are appended using the invariant culture, so a decimal comma cannot break the
            // column layout.
            csv.Append("\n");
            // The three recorded lists grow together, one entry per processed Handle call, so
            // indexing the other two with the right-foot count stays in range.
            for (var i = 0; i < this.RecordedRightFootForces.Count; i++)
            {
                var rightFootForce = this.RecordedRightFootForces[i];
                var leftFootForce = this.RecordedLeftFootForces[i];
                var groundReactionForce = this.RecordedFootForces[i];
                csv.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},", rightFootForce.X, rightFootForce.Y, rightFootForce.Z);
                csv.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},", leftFootForce.X, leftFootForce.Y, leftFootForce.Z);
                csv.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},", groundReactionForce.X, groundReactionForce.Y, groundReactionForce.Z);
                csv.Append("\n");
            }

            try
            {
                System.IO.File.WriteAllText(fileName + ".csv", csv.ToString());
            }
            catch (Exception ex)
            { 
                // A failed write is logged and swallowed; the caller gets no exception, and the
                // values stay only in the recorded lists.
                _logger.Information(ex.Message);
            }
            
        }

        /// <summary>
        /// Static, so SetMass on one instance changes it for all of them. Instances created later
        /// build their segmentMass from the new value, while existing instances keep their old
        /// table until they call SetMass themselves.
        /// </summary>
        [IgnoreMember] 
        private static float totalMass = 80f;

        [IgnoreMember] private Dictionary<String, String[]> boneNames = new Dictionary<String, String[]>(){
            {"COM_Head", new String[]{"skull", "HeadCoordinateSystem"}},
            {"COM_Thorax", new String[]{"thorax", "ThoraxCoordinateSystem"}},
            {"COM_Pelvis", new String[]{"pelvis", "RightPelvicCoordinateSystem"}},

            {"COM_RightArm", new String[]{"right_humerus", "RightHumerusCoordinateSystem"}},
            {"COM_RightForeArm", new String[]{"right_radius", "RightForearmCoordinateSystem"}},
            {"COM_RightHand", new String[]{"right_hand", "RightUlnarCoordinateSystem"}},

            {"COM_RightThigh", new String[]{"right_femur", "RightFemoralCoordinateSystem"}},
            {"COM_RightShin", new String[]{"right_tibia", "RightTibialfibulaCoordinateSystem"}},
            {"COM_RightFoot", new String[]{"right_foot", "RightCalcaneusCoordinateSystem"}},

            {"COM_LeftArm", new String[]{"left_humerus", "LeftHumerusCoordinateSystem"}},
            {"COM_LeftForeArm", new String[]{"left_radius", "LeftForearmCoordinateSystem"}},
            {"COM_LeftHand", new String[]{"left_hand", "LeftUlnarCoordinateSystem"}},

            {"COM_LeftThigh", new String[]{"left_femur", "LeftFemoralCoordinateSystem"}},
            {"COM_LeftShin", new String[]{"left_tibia", "LeftTibialfibulaCoordinateSystem"}},
            {"COM_LeftFoot", new String[]{"left_foot", "LeftCalcaneusCoordinateSystem"}},

        };

        /// <summary>
        /// Each segment gets a fixed fraction of totalMass, and the fractions sum to about 0.99995.
        /// With the default 80 the head gets 9.268, and all segments together about 79.996.
        /// </summary>
        [IgnoreMember] private Dictionary<String, float> segmentMass = new Dictionary<string, float>(){
            {"COM_Head", 0.11585f * totalMass},
            {"COM_Thorax", 0.3231209f * totalMass},
            {"COM_Pelvis", 0.151914f * totalMass},

            {"COM_RightArm", 0.0271448750f * totalMass},
            {"COM_RightForeArm", 0.015511f * totalMass},
            {"COM_RightHand", 0.00581f * totalMass},

            {"COM_RightThigh", 0.096945f * totalMass},
            {"COM_RightShin", 0.04507f * totalMass},
            {"COM_RightFoot", 0.01405f * totalMass},

            {"COM_LeftArm", 0.0271448750f * totalMass},
            {"COM_LeftForeArm", 0.015511f * totalMass},
            {"COM_LeftHand", 0.00581f * totalMass},

            {"COM_LeftThigh", 0.096945f * totalMass},
            {"COM_LeftShin", 0.04507f * totalMass},
            {"COM_LeftFoot", 0.01405f * totalMass}
        };

        /// <summary>
        /// Per-segment history for the finite differences: the time, position and velocity from the
        /// last processed call, with time in the caller's units rather than milliseconds.
        /// </summary>
        public class KineticInfo
        {
            public float lastTime { get; set; } 
            public Vector3 lastPosition { get; set; }

            public Vector3 lastVelocity{ get; set; }
        }        

        [IgnoreMember] private List<Vector3> rightFootForces = new List<Vector3>(); 
        [IgnoreMember] private List<Vector3> leftFootForces = new List<Vector3>();
        
        /// <summary>
        /// Entries accumulate across time resets, and nothing here clears them.
        /// </summary>
        [IgnoreMember] public readonly List<Vector3> RecordedRightFootForces = new List<Vector3>();
        [IgnoreMember] public readonly List<Vector3> RecordedLeftFootForces = new List<Vector3>(); 
        [IgnoreMember] public readonly List<Vector3> RecordedFootForces = new List<Vector3>();

        [IgnoreMember] private int numberRuns = 0;
        /// <summary>
        /// Held in milliseconds, unlike KineticInfo.lastTime.
        /// </summary>
        [IgnoreMember] private float lastTime = 0f;

        /// <summary>
        /// Keyed by entity name, so segments need distinct names. A reset re-seeds the entries by
        /// overwriting them at call 0.
        /// </summary>
        [IgnoreMember] public readonly Dictionary<String, KineticInfo> kineticInfo = new Dictionary<string, KineticInfo>();

        public void SetMass(float mass)
        {
            GroundReactionForceComponent.totalMass = mass;
            // Unlike the initial table, this one also holds two clavicle entries at a negligible
            // fraction, so entities with those names pass the lookup in Handle.
            segmentMass = new Dictionary<string, float>(){
                {"COM_Head", 0.11585f * totalMass},
                {"COM_Thorax", 0.3231209f * totalMass},
                {"COM_Pelvis", 0.151914f * totalMass},

                {"COM_RightArm", 0.0271448750f * totalMass},
                {"COM_RightForeArm", 0.015511f * totalMass},
                {"COM_RightHand", 0.00581f * totalMass},

                {"COM_RightThigh", 0.096945f * totalMass},
                {"COM_RightShin", 0.04507f * totalMass},
                {"COM_RightFoot", 0.01405f * totalMass},

                {"COM_LeftArm", 0.0271448750f * totalMass},
                {"COM_LeftForeArm", 0.015511f * totalMass},
                {"COM_LeftHand", 0.00581f * totalMass},

                {"COM_LeftThigh", 0.096945f * totalMass},
                {"COM_LeftShin", 0.04507f * totalMass},
                {"COM_LeftFoot", 0.01405f * totalMass},

                {"COM_RightClavicleSC", 1e-6f * totalMass},
                {"COM_LeftClavicleSC", 1e-6f * totalMass}
            };
        }
        
        public void Handle(float time)
        {
            var timemilli = time * 1000;
            bool RightTransformComponentOnGround = false;
            bool LeftTransformComponentOnGround = false;
            // A repeated timestamp, within 0.001 ms, is ignored entirely. Nothing is recorded, and
            // no division by a zero time step happens.
            if (Math.Abs(timemilli - lastTime) < 0.001) return;
            // When time goes backwards, such as when a replay restarts, the warm-up is reset, so
            // history is re-seeded rather than differenced across the jump.
            if (timemilli - lastTime < 0) numberRuns = 0;
            Vector3 COMHeight = Vector3.Zero;
            Vector3 Force = Vector3.Zero;
            Vector3 RightFootHeight = default;
            Vector3 LeftFootHeight = default;
            foreach (TransformComponent t in TransformComponents)
            {
                Vector3 acceleration = Vector3.Zero;
                // The first two calls only prime the history: call 0 stores the position and call
                // 1 the velocity, and accelerations exist from call 2 on. Those calls still record
                // a zero force and zero-length arrows below.
                if (numberRuns == 0)
                {
                    kineticInfo[t.entity.name] = new KineticInfo()
                    {
                        lastTime = time,
                        lastPosition = t.position,
                        lastVelocity = Vector3.Zero
                    };
                    continue;
                }
                else if (numberRuns == 1)
                {
                    var info = kineticInfo[t.entity.name];
                    info.lastVelocity = (t.position - info.lastPosition) / (time - info.lastTime);

                    info.lastPosition = t.position;
                    info.lastTime = time;
                    continue;
                }
                else
                {
                    var info = kineticInfo[t.entity.name];
                    var velocity = (t.position - info.lastPosition) / (time - info.lastTime);
                    // These are backward differences. For example, positions 0, 0.01 and 0.03 at
                    // steps of 0.01 give velocities 1 then 2, and an acceleration of (2 - 1) /
                    // 0.01 = 100.
                    acceleration = (velocity - info.lastVelocity) / (time - info.lastTime);

                    // History is updated only after both differences have used the old values.
                    // Gravity is then added along +Y, so a body at rest sums to its weight: about
                    // 79.996 * 9.81 ≈ 784.7 upward with the default masses.
                    info.lastVelocity = velocity;
                    info.lastPosition = t.position;
                    info.lastTime = time;
                    //Force = Accumulative force of the CoM on the ground
                    Force += (this.segmentMass[t.entity.name] * (acceleration + (new Vector3(0, 9.81f, 0))));

                    //Mass-weighted position of entire body
                    COMHeight += this.segmentMass[t.entity.name] * t.position;


                    // A foot counts as touching when its marker is below 0.1 on Y. Its position is
                    // kept either way and used to place the arrow.
                    if(t.entity.name.Equals("COM_RightFoot"))
                    {
                        RightFootHeight = t.position;
                        if (RightFootHeight.Y < 0.1f)
                        {
                            RightTransformComponentOnGround = true;
                        }
                    }
                    else if(t.entity.name.Equals("COM_LeftFoot"))
                    {
                        LeftFootHeight = t.position;
                        if (LeftFootHeight.Y < 0.1f)
                        {
                            LeftTransformComponentOnGround = true;
                        }
                    }
                    
                }
            }

            RecordedFootForces.Add(Force);
            lastTime = timemilli;
            _logger.Information($"{Force}");
            // Mass-weighted mean position; because the fractions sum to about 0.99995, this
            // matches the segments' weighted average to within that factor.
            var COM = COMHeight / totalMass;
            this.numberRuns++;
            ProcessGroundReactionForces(Force, COM, RightTransformComponentOnGround, RightFootHeight, LeftTransformComponentOnGround, LeftFootHeight);
            lastTime = timemilli;
        }

        private void ProcessGroundReactionForces(Vector3 force, Vector3 COMPosition, bool rightFootContact, Vector3 rightFootPos, bool leftFootContact, Vector3 leftFootPos)
        {
            Vector3 rightForceVector = Vector3.Zero;
            Vector3 leftForceVector = Vector3.Zero;

            // In single support the whole force, with its vertical part clamped, goes to the
            // touching foot, and the other foot gets zero.
            if (rightFootContact && !leftFootContact)
            {
                // Everything on right so left is zero
                rightForceVector = Ypos(force);
                if(OnlyOnContact)
                    leftFootForces.Clear();
            }
            else if (!rightFootContact && leftFootContact)
            {
                // Everything on left so right is zero
                leftForceVector = Ypos(force);
                if(OnlyOnContact)
                    rightFootForces.Clear();
            }
            else if (rightFootContact && leftFootContact)
            {
                // In double support, the moment of the total force about the right foot is found
                // with the centre of mass as the point of application. Dividing that moment by the
                // foot-to-foot distance gives the share carried at the left foot.
                Vector3 momentDueGRF = Vector3.Cross(COMPosition - rightFootPos, force);
                // Coincident feet make this distance zero, so the divisions below give non-finite
                // values. Feet directly above one another make the DV normalisation degenerate in
                // the same way.
                float magnitudeAlongAP = (leftFootPos - rightFootPos).Magnitude();
                Vector3 unitVectorAlongAP = (leftFootPos - rightFootPos) / magnitudeAlongAP;
                Vector3 unitVectorAlongML = new Vector3(0, 1, 0); // since present in up direction
                // DV is horizontal and perpendicular to the foot-to-foot axis, and completes a
                // right-handed frame (DV, up, AP).
                Vector3 unitVectorAlongDV = Vector3.Normalize(Vector3.Cross(unitVectorAlongML, unitVectorAlongAP));
                // This is the left-foot force in the local frame. The vertical moment component
                // over the distance gives the DV part, the negated DV moment component gives the
                // vertical part, and half of the force along AP goes to each foot.
                Vector3 DPMomentArm = new Vector3(
                    Vector3.Dot(unitVectorAlongML, momentDueGRF) / magnitudeAlongAP,
                    -Vector3.Dot(unitVectorAlongDV, momentDueGRF) / magnitudeAlongAP,
                    Vector3.Dot(unitVectorAlongAP, force) / 2);

                // The basis vectors form the matrix columns, so the row dot products in
                // DPArmInGlobal give x*DV + y*up + z*AP, mapping the local force back to world
                // axes.
                Matrix4x4 rotateBasis = new Matrix4x4(
                    unitVectorAlongDV.X, unitVectorAlongML.X, unitVectorAlongAP.X, 0,
                    unitVectorAlongDV.Y, unitVectorAlongML.Y, unitVectorAlongAP.Y, 0,
                    unitVectorAlongDV.Z, unitVectorAlongML.Z, unitVectorAlongAP.Z, 0,
                    0,0,0,1);
                Vector3 DPArmInGlobal = new Vector3(Vector3.Dot(new Vector3(rotateBasis.M11, rotateBasis.M12, rotateBasis.M13), DPMomentArm), Vector3.Dot(new Vector3(rotateBasis.M21, rotateBasis.M22, rotateBasis.M23), DPMomentArm), Vector3.Dot(new Vector3(rotateBasis.M31, rotateBasis.M32, rotateBasis.M33), DPMomentArm));

                leftForceVector = Ypos(DPArmInGlobal);
                // The right foot takes the remainder. Each vector is clamped separately, so the
                // two may not add up to the total force once a negative vertical part has been
                // cut.
                rightForceVector = Ypos(force - leftForceVector);
            }
            
            else
            {
                // With no contact, which includes the warm-up calls, both feet record zero force.
                if(OnlyOnContact)
                {
                    leftFootForces = new Vector3[0].ToList();
                    rightFootForces = new Vector3[0].ToList();
                }  
            }
            RecordedRightFootForces.Add(rightForceVector);
            RecordedLeftFootForces.Add(leftForceVector);
            ApplyForceToArrows(rightFootPos, rightForceVector, RightFootForceArrow);
            ApplyForceToArrows(leftFootPos, leftForceVector, LeftFootForceArrow);
        }

        private void ApplyForceToArrows(Vector3 footPosition, Vector3 forceVector, TransformComponent footArrow)
        {
            // The arrow is sized from the force divided by 1200. For example, a magnitude of 840
            // gives 0.7 and a uniform scale of 0.7 / 3.5 = 0.2.
            Vector3 forceVectorInKiloNewton = (forceVector / 1200);

            // Transform arrow to foot
            footArrow.localScale = Vector3.One / 3.5f * forceVectorInKiloNewton.Magnitude();
            footArrow.position = footPosition;
            // For a zero force, whose direction is undefined, the turn is skipped, and the arrow
            // keeps its old orientation at zero scale.
            if (forceVectorInKiloNewton.Magnitude() > 0f)
            {
                footArrow.LookAt(footArrow.position + forceVectorInKiloNewton);
            }
        }

        private Vector3 Ypos(Vector3 force)
        {
            // A negative vertical component is clamped to zero, so the ground only ever pushes;
            // the horizontal components pass through unchanged.
            return new Vector3(force.X, Math.Max(0, force.Y), force.Z);
        }
    }
}
