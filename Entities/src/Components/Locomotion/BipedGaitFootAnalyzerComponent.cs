/*
 * Tracks the gait phase of one foot from its own and its shin's inertial sensors and derives
 * whether the foot is locked to the ground. Update turns sensor rotations and gyro readings into
 * horizontal angular rates, DetectFootPhaseOnWalk scores them with exponential likelihoods against
 * fixed targets and steps a state machine, and UpdateIsLocked reads the resulting phase. Counters,
 * the other foot's phase and the previous acceleration persist between calls, so each call is one
 * step and results depend on call order. The runtime state can be packed into bytes and restored,
 * and it is reset after deserialization.
 */
using System.Numerics;
using Entities.Components.LiveInput;
using MessagePack;
using System;
using Entities.Abstractions.Helper;
using Entities.Components.Physics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack.Resolvers;
using Serilog;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using System.Threading.Tasks;

namespace Entities.Components.Locomotion
{
    [MessagePackObject(false)]
    public class BipedGaitFootAnalyzerComponent : EntityComponent, IDeserializerHandler
    {
        /// <summary>
        /// Targets for the likelihoods: take-off and landing values for the foot's and shin's
        /// horizontal rates, and pre-swing values for their magnitudes. They also serve as clamp
        /// bounds, so a reading at or past a target scores the maximum.
        /// </summary>
        private static class FootGaitStatePhaseThreshold
        {
            public static readonly float PRE_SWING_TH = 1;
            public static readonly float SHIN_PRE_SWING_TH = 1f;
            public static readonly float TAKE_OFF_TH = 3;
            public static readonly float SHINE_TAKE_OFF_TH = -0.8f;
            public static readonly float LAND_TH = -4;
            public static readonly float SHIN_LAND_TH = 1.5f;
            
        }

        /// <summary>
        /// Unknown is the starting phase; the detector leaves it only through the static-foot
        /// branch, to FootFlat, or the take-off branch.
        /// </summary>
        public enum FootGaitStatePhase
        {
            Unknown,
            FootFlat,
            PreSwing,
            TakeOff,
            Swing,
            PreLanding,
            LandOnToe,
            Loading,
            SoftLoading
        }

        /// <summary>
        /// Written by the detector, Reset and RestoreRuntimeState; the container copies it into the
        /// other foot's otherFootPhase.
        /// </summary>
        [IgnoreMember]
        public FootGaitStatePhase footPhase { get; private set; } = FootGaitStatePhase.Unknown;

        /// <summary>
        /// Looked up lazily by the world-point methods and cached; the lookup repeats on each call
        /// while none is found.
        /// </summary>
        [IgnoreMember]
        private ICollider collider;
 
        /// <summary>
        /// Counts down once per non-static call after a take-off; while nonzero, every later branch
        /// of the detector is skipped.
        /// </summary>
        [IgnoreMember]
        int refractoryTimeJump = 0; 

        /// <summary>
        /// Counts down once per call after entering Swing, holding the phase; swingCounter grows
        /// during this hold while in Swing.
        /// </summary>
        [IgnoreMember]
        int refractoryTimeWalk = 0;

        /// <summary>
        /// Calls spent in Loading or SoftLoading; leaving either phase resets it.
        /// </summary>
        [IgnoreMember]
        int loadingTime = 0;

        /// <summary>
        /// Take-off from a phase other than SoftLoading is allowed only while this is at most 15,
        /// unless the other foot is in TakeOff.
        /// </summary>
        [IgnoreMember]
        int swingCounter = 0;
        
        /// <summary>
        /// Set by the container after both feet update, so it lags the other foot by one call.
        /// </summary>
        [IgnoreMember]
        public FootGaitStatePhase otherFootPhase { get; set; } = FootGaitStatePhase.Unknown;

        /// <summary>
        /// Acceleration magnitude from the previous call, saved at the end of every detector call
        /// for the rise test of a soft landing.
        /// </summary>
        [IgnoreMember]
        float prevAcceleration = 0;
        
        /// <summary>
        /// Set in Swing once acceleration exceeds 1.3 while a capped magnitude is under 1; a soft
        /// landing requires it.
        /// </summary>
        [IgnoreMember]
        bool crossZero = false;
        
        [IgnoreMember]
        bool isRightFoot = false;

        [IgnoreMember]
        private readonly ILogger _logger;

        [IgnoreMember]
        [ExposedProperty("Is Locked", false, false)]
        [AnimationTarget("isLocked", true, false, true)]
        public bool isLocked { get; private set; } = false;
        
        [IgnoreMember]
        [AnimationTarget("isLockedCopy", true, false, false)]
        public bool isLockedCopy { get; private set; } = false;

        public BipedGaitFootAnalyzerComponent()
        {
            _logger = Abstractions.Helper.Logger.GetLogger<BipedGaitFootAnalyzerComponent>();
        }

        /// <summary>
        /// Falls back to the entity's transform position, logging a warning on each call, when no
        /// ICollider component is found.
        /// </summary>
        public Vector3 LowestWorldPoint()
        {
            if (collider == null)
                 collider = entity.GetComponentWithInterface<ICollider>();

            if (collider != null)
                return collider.LowestPoint();

            _logger.Warning("BipedGaitFootAnalyzer is missing Collider.");
            return entity.transform.position;
        }

        /// <summary>
        /// Without a collider, averages the entity position with its child's position when there is
        /// exactly one child: entity at (0,0,0) and child at (0,0,0.2) give (0,0,0.1); with zero or
        /// several children the entity position alone is returned.
        /// </summary>
        public Vector3 FootCenterWorldPoint()
        {
            if (collider == null)
                collider = entity.GetComponentWithInterface<ICollider>();

            if (collider != null)
                return collider.GetAABB().Center;
            else
            {
                Vector3 midpoint = entity.transform.position;

                if (entity.childCount == 1)
                {
                    midpoint += entity.GetChild(0).transform.position;
                    midpoint /= 2f;
                }
                return midpoint;
            }
        }
        
        [IgnoreMember]
        public override string FriendlyName => "Biped Gait Foot Analyzer";
        
        public string GetDebugText()
        {
            // Unknown and any unlisted value fall to the default text.
            switch (footPhase)
            {
                case FootGaitStatePhase.FootFlat:
                    return "phase Foot Flat";
                case FootGaitStatePhase.PreSwing:
                    return "phase PreSwing";
                case FootGaitStatePhase.TakeOff:
                    return "phase TakeOff";
                case FootGaitStatePhase.Swing:
                    return "phase Swing";
                case FootGaitStatePhase.PreLanding:
                    return "phase PreLanding";
                case FootGaitStatePhase.LandOnToe:
                    return "phase Land On Toe";
                case FootGaitStatePhase.Loading:
                    return "phase Loading";
                case FootGaitStatePhase.SoftLoading:
                    return "phase Soft Loading";
                default:
                    return "phase Unknown";
            }
        }

        public void Update(MCUSensorComponent foot,
            MCUSensorComponent shin, bool isFootBelowOther)
        {
            // The sign is +1 for the right foot and -1 for the left; it flips the shin axes and
            // the axis-rate components so both feet share one sign convention.
            isRightFoot = (foot.smartsuitSensorType == Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightFoot);
            float sign = isRightFoot ? 1.0f : -1.0f;

           // Each axis is rotated by the sensor's calibrated rotation, its Y part dropped and the
           // result renormalized, giving a horizontal direction; gyro rates projected onto these
           // directions measure rotation about horizontal axes only.
           Vector3 lateralFoot = foot.entityCalibratedRotation.MultiplyWithVector(Vector3Extensions.Right);
            lateralFoot.Y = 0;
            lateralFoot = Vector3.Normalize(lateralFoot);

            Vector3 axisFoot = foot.entityCalibratedRotation.MultiplyWithVector(Vector3Extensions.Down);
            axisFoot.Y = 0;
            axisFoot = Vector3.Normalize(axisFoot);
        
            Vector3 lateralShin = shin.entityCalibratedRotation.MultiplyWithVector(sign*Vector3Extensions.Left);
            lateralShin.Y = 0;
            lateralShin = Vector3.Normalize(lateralShin);
        
            Vector3 axisShin = shin.entityCalibratedRotation.MultiplyWithVector(sign*Vector3Extensions.Forward);
            axisShin.Y = 0;
            axisShin = Vector3.Normalize(axisShin);
        
            // Foot orintation (convention: Parallel axes in Left)
            float foot_axis_vel = Vector3.Dot(foot.entityGyro, axisFoot) * sign;
            float foot_lat_vel = Vector3.Dot(foot.entityGyro, lateralFoot);
        
            // Foot pair: X is the rate about the flattened Right axis, Y the signed rate about the
            // flattened Down axis.
            Vector2 foot_hj_vel = new Vector2(foot_lat_vel, foot_axis_vel);

            float shin_axis_vel = Vector3.Dot(shin.entityGyro, lateralShin) * sign;
            float shin_lat_vel = Vector3.Dot(shin.entityGyro, axisShin);
            // Shin pair: X is the rate about the flattened Forward axis, Y the signed rate about
            // the flattened Left axis.
            Vector2 shin_hj_vel = new Vector2(shin_lat_vel, shin_axis_vel);

            // The static and acceleration cues use the foot's acceleration magnitude and raw gyro
            // magnitude; UpdateIsLocked must follow so the flag matches the phase just computed.
            DetectFootPhaseOnWalk(foot_hj_vel, shin_hj_vel, foot.acceleration.Magnitude(), foot.gyro.Magnitude(), isFootBelowOther);
            UpdateIsLocked();
        }

        private void DetectFootPhaseOnWalk(Vector2 foot_hj_vel, Vector2 shin_hj_vel, float accel, float norm_ang_vel, bool isFootBelowOther)
        {
            // Likelihood functions for various gait phases
            Vector2 foot_clamp = Vector2Extensions.Clamp(foot_hj_vel, FootGaitStatePhaseThreshold.LAND_TH, FootGaitStatePhaseThreshold.TAKE_OFF_TH);
            // Each score below is exp(-|x - T|): 1 at target T and falling with distance, so above
            // 0.98 means within about 0.02 of T. Example: foot X of 5 clamps to 3 and scores
            // exp(0) = 1 for take-off, while foot X of 2 scores exp(-1), about 0.37.
            Vector2 shin_clamp = Vector2Extensions.Clamp(shin_hj_vel, FootGaitStatePhaseThreshold.SHINE_TAKE_OFF_TH, FootGaitStatePhaseThreshold.SHIN_LAND_TH);

            float take_off_foot_x = (float)Math.Exp(-Math.Abs(foot_clamp.X - FootGaitStatePhaseThreshold.TAKE_OFF_TH));
            float take_off_shin_x = (float)Math.Exp(-Math.Abs(shin_clamp.X - FootGaitStatePhaseThreshold.SHINE_TAKE_OFF_TH));
            float take_off_foot_y = (float)Math.Exp(-Math.Abs(foot_clamp.Y - FootGaitStatePhaseThreshold.TAKE_OFF_TH));
            float take_off_shin_y = (float)Math.Exp(-Math.Abs(shin_clamp.Y - FootGaitStatePhaseThreshold.SHINE_TAKE_OFF_TH));
            // Foot and shin scores are multiplied per axis, so both must be near their take-off
            // targets at once.
            Vector2 take_off_likelihood = new Vector2(take_off_foot_x * take_off_shin_x, take_off_foot_y * take_off_shin_y);

            float land_foot_x = (float)Math.Exp(-Math.Abs(foot_clamp.X - FootGaitStatePhaseThreshold.LAND_TH));
            float land_shin_x = (float)Math.Exp(-Math.Abs(shin_clamp.X - FootGaitStatePhaseThreshold.SHIN_LAND_TH));
            float land_foot_y = (float)Math.Exp(-Math.Abs(foot_clamp.Y - FootGaitStatePhaseThreshold.LAND_TH));
            float land_shin_y = (float)Math.Exp(-Math.Abs(shin_clamp.Y - FootGaitStatePhaseThreshold.SHIN_LAND_TH));
            Vector2 land_likelihood = new Vector2(land_foot_x * land_shin_x, land_foot_y * land_shin_y);

            // Compensate for angular velocity, acceleration and magnitude of the joint velocity
            float norm_ang_vel_compensation = (float)Math.Exp(-0.4f * norm_ang_vel);
            float accel_likelihood = (float)Math.Exp(-Math.Abs(accel - 1f));
            // Example: accel 1 with gyro magnitude 0 gives 1; accel 1 with gyro 0.9 gives
            // exp(-0.36), about 0.698, just under the 0.7 static cut, so the foot must be nearly
            // still.
            float foot_static_likelihood = accel_likelihood * norm_ang_vel_compensation;
            
            float accelZero_clamp = Mathf.ClampFromAbove(accel, 3.5f);
            // With accel capped at 3.5 this scores 1 for any accel of 3.5 or more; above 0.4 needs
            // accel over about 2.58, above 0.98 over about 3.48. The soft score caps at 1.5, so
            // above 0.98 needs accel over about 1.48.
            float accelZero = (float)Math.Exp(-Math.Abs(accelZero_clamp - 3.5f));
            accelZero_clamp = Mathf.ClampFromAbove(accel, 1.5f);
            float accelZeroSoft = (float)Math.Exp(-Math.Abs(accelZero_clamp - 1.5f));

            float foot_magnitude = Mathf.ClampFromAbove(foot_hj_vel.Magnitude(), FootGaitStatePhaseThreshold.PRE_SWING_TH);
            // Capped at 1, so the pre-swing scores pass 0.98 once a magnitude reaches about 0.98,
            // and a later test for a value under 1 means the uncapped magnitude is under 1.
            float shin_magnitude = Mathf.ClampFromAbove(shin_hj_vel.Magnitude(), FootGaitStatePhaseThreshold.SHIN_PRE_SWING_TH); 
            
            float pre_swing_foot_magnitude = (float)Math.Exp(-Math.Abs(foot_magnitude - FootGaitStatePhaseThreshold.PRE_SWING_TH));
            float pre_swing_shin_magnitude = (float)Math.Exp(-Math.Abs(shin_magnitude - FootGaitStatePhaseThreshold.SHIN_PRE_SWING_TH));
            
            // The static test comes first and overrides both refractory counters, which do not
            // count down on static calls. It enters FootFlat and clears all counters only when
            // this foot is also the lower one; otherwise phase and counters stay as they are.
            if(foot_static_likelihood > 0.7f)  // These likelihood values are constant during flat foot posture
            {
                footPhase = isFootBelowOther ? FootGaitStatePhase.FootFlat : footPhase;
                if(footPhase == FootGaitStatePhase.FootFlat)
                {
                    refractoryTimeJump = 0;
                    refractoryTimeWalk = 0;
                    loadingTime = 0;
                    crossZero = false;
                    swingCounter = 0;
                }
            }
            else if (refractoryTimeJump != 0)
            {
                refractoryTimeJump -= 1;
            }
            else if((take_off_likelihood.X > 0.98f || take_off_likelihood.Y > 0.98f) && accelZero > 0.4f &&
                footPhase != FootGaitStatePhase.TakeOff && footPhase != FootGaitStatePhase.PreLanding && footPhase != FootGaitStatePhase.Loading 
                    && ((footPhase != FootGaitStatePhase.SoftLoading && swingCounter <= 15) || otherFootPhase == FootGaitStatePhase.TakeOff)
                        && otherFootPhase != FootGaitStatePhase.FootFlat && otherFootPhase != FootGaitStatePhase.PreSwing)
            {
                // Take-off needs a take-off score above 0.98 on either axis and accel above about
                // 2.58; it is barred from TakeOff, PreLanding and Loading and while the other foot
                // is in FootFlat or PreSwing, and from SoftLoading or after more than 15 swing
                // calls it needs the other foot in TakeOff. It then starts a 20-call hold.
                footPhase = FootGaitStatePhase.TakeOff;
                refractoryTimeJump = 20;
                refractoryTimeWalk = 0;
                loadingTime = 0;
                crossZero = false;
            }
            else if(refractoryTimeWalk != 0)
            {
                refractoryTimeWalk -= 1;
                if(footPhase == FootGaitStatePhase.Swing)
                {
                    swingCounter += 1;
                }
            }
            else
            {
                // Reached only with both refractory counters at zero and the foot not static.
                switch (footPhase)
                {
                    case FootGaitStatePhase.FootFlat:
                        // Either the foot or the shin reaching about the capped magnitude starts
                        // PreSwing.
                        if (pre_swing_foot_magnitude > 0.98f || pre_swing_shin_magnitude > 0.98f)
                        {
                            footPhase = FootGaitStatePhase.PreSwing;
                        }
                        break;
                    case FootGaitStatePhase.PreSwing:
                        if (pre_swing_foot_magnitude > 0.98f && accel > 1.25)
                        {
                            footPhase = FootGaitStatePhase.Swing;
                            // Holds Swing for 20 calls before any landing test runs.
                            refractoryTimeWalk = 20;
                        }
                        break;
                    case FootGaitStatePhase.Swing:
                        // A firm landing needs a strong land score on X, or on Y with |accel - 1|
                        // above about 2.3, while the other foot is in TakeOff or Swing; the phase
                        // changes only if this foot is the lower one.
                        if ((land_likelihood.X > 0.98f || (land_likelihood.Y > 0.98f && accel_likelihood < 0.1f)) 
                            && (otherFootPhase == FootGaitStatePhase.TakeOff || otherFootPhase == FootGaitStatePhase.Swing))
                        {
                            footPhase = isFootBelowOther ? FootGaitStatePhase.Loading : footPhase;
                            if(footPhase == FootGaitStatePhase.Loading) 
                            {
                                crossZero = false;
                                swingCounter = 0;
                            }
                        }
                        else if(accelZeroSoft > 0.98f && accel - prevAcceleration > 0.4f && crossZero)
                        {
                            // Reached on a soft landing: accel above about 1.48, a rise of more
                            // than 0.4 since the previous call, and crossZero already set.
                            footPhase = isFootBelowOther ? FootGaitStatePhase.SoftLoading : footPhase;
                            if(footPhase == FootGaitStatePhase.SoftLoading)
                            {
                                crossZero = false;
                                 swingCounter = 0;
                            }
                        }
                        else if(!crossZero && accel > 1.3f && (shin_magnitude < 1 || foot_magnitude < 1))
                        {
                            crossZero = true;
                        }
                        break;
                    case FootGaitStatePhase.TakeOff:
                        // From TakeOff the landing test ignores the other foot; without a landing,
                        // accel of about 3.48 or more moves to PreLanding.
                        if ((land_likelihood.X > 0.98f || (land_likelihood.Y > 0.98f && accel_likelihood < 0.1f)))
                        {
                            footPhase = isFootBelowOther ? FootGaitStatePhase.Loading :  footPhase;
                        }
                        else if (accelZero > 0.98f)
                        {
                            footPhase = FootGaitStatePhase.PreLanding;
                        }
                        break;
                    case FootGaitStatePhase.PreLanding:
                        // Only the foot's own X landing score is checked here.
                        if (land_foot_x > 0.98)
                        {
                            footPhase = isFootBelowOther ? FootGaitStatePhase.Loading :  footPhase;
                        }
                        break;
                    case FootGaitStatePhase.Loading:
                        // Counting from 0, the foot leaves Loading on the 16th eligible call;
                        // SoftLoading waits until 20, the 21st.
                        if(loadingTime == 15)
                        {
                            footPhase = FootGaitStatePhase.PreSwing;
                            loadingTime = 0;
                        }
                        else
                        {
                            loadingTime += 1;
                        }
                        break;
                    case FootGaitStatePhase.SoftLoading:
                        if(loadingTime == 20)
                        {
                            footPhase = FootGaitStatePhase.PreSwing;
                            loadingTime = 0;
                        }
                        else
                        {
                            loadingTime += 1;
                        }
                        break;
                    default:
                        // Unknown stays Unknown here.
                        footPhase = FootGaitStatePhase.Unknown;
                        break;
                }
            }

            // Runs after every branch, including static and refractory calls.
            prevAcceleration = accel;
        }

        private void UpdateIsLocked()
        {
            // Locked in every phase except TakeOff, Swing and PreLanding, Unknown included.
            isLocked = (footPhase != FootGaitStatePhase.TakeOff && footPhase != FootGaitStatePhase.Swing
                        && footPhase != FootGaitStatePhase.PreLanding);
        }

        /// <summary>
        /// Returns the detector to its starting state, including the other foot's phase; isLocked
        /// keeps its last value until the next Update.
        /// </summary>
        public void Reset()
        {
            footPhase = FootGaitStatePhase.Unknown;
            refractoryTimeJump = 0; 
            refractoryTimeWalk = 0;
            loadingTime = 0;
            swingCounter = 0;
            otherFootPhase = FootGaitStatePhase.Unknown;
            prevAcceleration = 0;
            crossZero = false;
        }
        
        //Deserializer & Recordable state
        
        [MessagePackObject(true)]
        public class BipedGaitFootAnalyzerRuntimeData
        {
            /// <summary>
            /// Phases are stored as ints and cast back on restore; with MessagePackObject(true)
            /// each property is keyed by its name.
            /// </summary>
            public int footPhase { get; private set; }
            public int refractoryTimeJump { get; private set; }
            public int refractoryTimeWalk { get; private set; }
            public int loadingTime { get; private set; }
            public int swingCounter { get; private set; }
            public int otherFootPhase { get; private set; }
            public float prevAcceleration { get; private set; }
            public bool crossZero { get; private set; }
            public bool isLocked { get; private set; }
            public BipedGaitFootAnalyzerRuntimeData(int footPhase, int refractoryTimeJump, int refractoryTimeWalk, int loadingTime, 
                int swingCounter, int otherFootPhase, float prevAcceleration, bool crossZero, bool isLocked)
            {
                this.footPhase = footPhase;
                this.refractoryTimeJump = refractoryTimeJump;
                this.refractoryTimeWalk = refractoryTimeWalk;
                this.loadingTime = loadingTime;
                this.swingCounter = swingCounter;
                this.otherFootPhase = otherFootPhase;
                this.prevAcceleration = prevAcceleration;
                this.crossZero = crossZero;
                this.isLocked = isLocked;
            }
        }
        
        public byte[] StoreRuntimeState()
        {
            BipedGaitFootAnalyzerRuntimeData data = new BipedGaitFootAnalyzerRuntimeData((int)footPhase, refractoryTimeJump, 
                refractoryTimeWalk, loadingTime, swingCounter, (int)otherFootPhase, prevAcceleration, crossZero, isLocked);
            
            // Uses the contractless standard resolver options; the container keeps these bytes
            // between Store and Retreive.
            return MessagePackSerializer.Serialize(data, ContractlessStandardResolver.Options);
        }
        
        public void RestoreRuntimeState(byte[] data)
        {
            // A null result leaves all state unchanged; isLocked is restored directly rather than
            // recomputed from the phase.
            BipedGaitFootAnalyzerRuntimeData runtimeData = MessagePackSerializer.Deserialize<BipedGaitFootAnalyzerRuntimeData>(data);
            if (runtimeData != null)
            {
                footPhase = (FootGaitStatePhase)runtimeData.footPhase;
                refractoryTimeJump = runtimeData.refractoryTimeJump;
                refractoryTimeWalk = runtimeData.refractoryTimeWalk;
                loadingTime = runtimeData.loadingTime;
                swingCounter = runtimeData.swingCounter;
                otherFootPhase = (FootGaitStatePhase)runtimeData.otherFootPhase;
                prevAcceleration = runtimeData.prevAcceleration;
                crossZero = runtimeData.crossZero;
                isLocked = runtimeData.isLocked;
            }
        }
        
        public void OnDeserialize()
        {
            // The runtime fields are excluded from serialization, so after deserializing the
            // detector is put back in its starting state.
            Reset();
        }
    }
}
