/*
 * Drives a humanoid body from two gloves and one coil sensor: it estimates the hips from the
 * measured elbows and hands, then moves the pelvis and poses the arms to match. Execute runs only
 * when the body and all three sources resolve, and calls Run. Run calls GetEstimatedTracker, which
 * fills a shared two-element HandData array and returns a trust value. It then calls
 * CalculateNewtonHipTransform to place the hips and IKPoseHands to blend and solve the arms, in
 * that order, because each step reads the per-hand values the earlier ones wrote. DeExecute
 * restores the reference pose when the body is hidden.
 */
using EntityTypes;
using EntityMathematics.Extensions;
using Entities.Components;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Helper;
using EntityTypes.Animation;
using EntityTypes.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Jalvorix.Configuration;
using System;
using System.Numerics;
using Color = EntityTypes.Color.Color;
using EntityMathematics;
using Entities.Components.Physics;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Persistence;

namespace Entities.Animation.Constraints
{    
    /// <summary>
    /// The constrained component is the NewtonComponent, and the three reference properties supply
    /// the glove and coil inputs; all per-frame state lives in a local HandData array, not in
    /// fields.
    /// </summary>
    public class SmartglovesCoilProConstraint : ComponentConstraint<NewtonComponent>
    {
        /// <summary>
        /// Hard limit, in world units, on how far an IK hand target may move from the hand's
        /// current position in one solve when the body pose is used.
        /// </summary>
        private const float MAXIMUM_IK_DISTANCE = 0.5f;
        /// <summary>
        /// Fraction of the way from the current hand position to the final target at which the
        /// pre-aim chain target is set, so the pre-aim asks for 80% of the move.
        /// </summary>
        private const float IK_PRE_PUSH_PULL_WEIGHT = 0.8f;

        [IgnoreMember]
        public override string FriendlyName
        {
            get => "Smartgloves with CoilPro";
        }

        /// <summary>
        /// The MessagePack Key strings are the serialized names, so renaming a key breaks reading
        /// existing saved constraints; the property names can change freely.
        /// </summary>
        [Key("SmartglovesLeft"), ExposedProperty("Smartgloves Left")]
        public ConstraintComponentReference<SmartglovesComponent> smartgloveLeftSource { get; set; } = new ConstraintComponentReference<SmartglovesComponent>();

        [Key("SmartglovesRight"),ExposedProperty("Smartgloves Right")]
        public ConstraintComponentReference<SmartglovesComponent> smartgloveRightSource { get; set; } = new ConstraintComponentReference<SmartglovesComponent>();

        [Key("SingleCoilPro"), ExposedProperty("Coil Pro")]
        public ConstraintComponentReference<CoilProComponent> coilProSource { get; set; } = new ConstraintComponentReference<CoilProComponent>();

        /// <summary>
        /// Not read directly by Run for live bodies: there it only serves as the default for the
        /// settings flag, while recorded bodies use this value as is.
        /// </summary>
        [Key("UseLocalHandOrientation"), ExposedProperty("Local Hand Orientation")]
        public bool UseLocalHandOrientation = false;

        /// <summary>
        /// Marked IgnoreMember, so it is not serialized; when true, Run skips IKPoseHands and only
        /// the hip placement is applied.
        /// </summary>
        [IgnoreMember,ExposedProperty("Raw position DEBUG")]
        public bool ShowRawPosition_DEBUG = false;

        [IgnoreMember,ExposedProperty("DEBUG")]
        public bool DebugDraw = false;


        #region IConstraintComponentData implementation

        [IgnoreMember]
        public override int componentCount { get => 4; }

        protected override bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentReference)
        {
            switch (index)
            {
                case 1:componentReference = this.smartgloveLeftSource; return true;
                case 2:componentReference = this.smartgloveRightSource; return true;
                case 3:componentReference = this.coilProSource; return true;
                default:return base.TryGetConstraintComponentReferenceByIndex(index, out componentReference);
            }
        }

        #endregion
        #region execute // deExecute methods

        /// <summary>
        /// forceExecute is not read here; the body layer is turned off only when every source
        /// resolved, so a missing glove or coil leaves the body untouched.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables,bool forceExecute = false)
        {
            NewtonComponent newton = constrainedComponent.GetReferencedComponent(animatables);
            if (!(newton is null)) 
            {
                SmartglovesComponent sgLeft = smartgloveLeftSource.GetReferencedComponent(animatables);
                SmartglovesComponent sgRight = smartgloveRightSource.GetReferencedComponent(animatables);
                CoilProComponent coil = coilProSource.GetReferencedComponent(animatables);

                if (!(sgLeft is null) && !(sgRight is null) && !(coil is null))
                {
                    // Applied before Run so that the coil's own position, which the emf transforms
                    // may depend on, already carries the custom height this frame.
                    ProcessCoilCustomHeight(coil);
                    Run(newton, sgLeft, sgRight, coil,this, SmartGlovesNewtonRelations.UseBodyPose(newton));
                    
                    newton.humanoidComponent.IsBodyLayerActive = false;
                }
            }
        }

        /// <summary>
        /// Overrides only the Y of the coil entity's local position, on every execution while
        /// UseCustomHeight is set; X and Z stay as they are.
        /// </summary>
        private void ProcessCoilCustomHeight(CoilProComponent coil)
        {
            if (coil.UseCustomHeight)
            {
                Vector3 pl = coil.entity.transform.localPosition;
                pl.Y = coil.CustomHeight;
                coil.entity.transform.SetLocalPosition(pl);
            }
        }

        /// <summary>
        /// The array from PrepareHandData is filled by GetEstimatedTracker and then read by
        /// CalculateNewtonHipTransform and IKPoseHands, so the three calls must stay in this order.
        /// </summary>
        public static void Run(NewtonComponent newton, SmartglovesComponent left, SmartglovesComponent right, CoilProComponent emf, SmartglovesCoilProConstraint constraint,   bool useBodyPose = true)
        {
            HandData[] handData = PrepareHandData(newton.humanoidComponent, left, right);

            
            // Recorded bodies take the constraint's own flag; otherwise the setting
            // "FeatureFlags.OverrideLocalHandOrientation" decides, falling back to the same flag
            // when it is not set.
            bool useLocalHandOrientation = SmartGlovesNewtonRelations.IsRecordedNewton(newton)? 
                constraint.UseLocalHandOrientation:
                SettingsManager.Current.GetValue("FeatureFlags.OverrideLocalHandOrientation", constraint.UseLocalHandOrientation);

            // Passed as false from here, so the branch in GetEstimatedTracker that realigns the
            // glove IMU to the coil does not run on this path.
            bool updateLocalHandHeading = false;
            //estimate hips
            float trust = GetEstimatedTracker(out var hipPosition, out var hipRotation, newton, handData, emf,
                useBodyPose, out var verticalTrust,
                false,constraint.DebugDraw, useLocalHandOrientation, updateLocalHandHeading);

            // trust is the averaged, faded per-arm trust, or the raw single-arm sum when only one
            // arm reported a sensor; verticalTrust stays 0 unless both arms were present.
            CalculateNewtonHipTransform(trust, handData, hipPosition, hipRotation, newton, emf, constraint, useBodyPose, verticalTrust);
            
            
            if (!constraint.ShowRawPosition_DEBUG)
                IKPoseHands(newton, hipPosition, handData, useBodyPose);
        }

        /// <summary>
        /// hipPosition and hipRotation are value parameters: the no-pose branch overwrites them
        /// locally and writes them to the pelvis, and the caller's copies do not change.
        /// </summary>
        private static void CalculateNewtonHipTransform(float influence, HandData[] handData, 
            Vector3 hipPosition, Quaternion hipRotation, NewtonComponent newton, 
            CoilProComponent emf, SmartglovesCoilProConstraint constraint, bool useBodyPose = true,
            float influenceVertical = 0f)
        {
            HumanoidComponent humanoid = newton.humanoidComponent;
            TransformComponent pelvicTransform = humanoid.GetBoneEntity(HumanBodyBone.Hips).transform;

            if (useBodyPose)
            {
                if (constraint.DebugDraw && pelvicTransform.entity.TryGetComponent<MeshColliderComponent>(out var col))
                {
                    // Green only when both hands report an influence of exactly 1, so any partial
                    // coil trust on either arm shows red.
                    Color color = (handData[0].influence == 1f && handData[1].influence == 1f) ? Color.green : Color.red;
                    col.DrawWireMesh(hipPosition.ComposeMatrix(hipRotation), color);
                }

                if (newton.entity.world is Persistence.World world)
                {
                    // The bone passed depends on the trust: any positive influence attaches at the
                    // hips, and zero falls back to the left foot, with vertical influence passed
                    // separately.
                    world.DoNewtonTrackerAttachment(newton.guid,
                        influence > 0f ? HumanBodyBone.Hips : HumanBodyBone.LeftFoot, hipPosition, hipRotation,1f, influence, influenceVertical);
                }

            }
            else//::construct hip position when no pose
            {
                // Facing comes from both gloves' hand-space forward passed through the coil's
                // vector transform; this branch assumes both gloves already have elbow and hand
                // values in handData.
                Vector3 forward = emf.TransformVector(SmartGlovesNewtonRelations.EstimateHandSpaceForward(handData[0].glove, handData[1].glove));//take average direction from both hands 
                // LookRotation with up = UnitY has no defined result when forward is straight up,
                // so that exact case is replaced by UnitZ.
                if (forward.Y == 1f) forward = Vector3.UnitZ;//not a chance the forward is perfectly aligned with vertical!!

                // The midpoint of the two measured elbow positions serves as the upper-body
                // reference point for the estimates below.
                Vector3 shoulderPosition = (handData[0].elbowPosition + handData[1].elbowPosition) / 2f; ;

                var shoulderHeight = Mathf.Abs(newton.actorProfileComponent.shoulderHeight);
                var totalHeight = Mathf.Abs(newton.actorProfileComponent.totalHeight);
                var elbowHeight = newton.actorProfileComponent.GetElbowHeight();
                var footLength = Mathf.Abs(newton.actorProfileComponent.footLength);
                var hipHeight = 0f;

                // 0 when that point is at total height and 1 at shoulder height, so the hip is
                // pushed back along forward by up to one foot length as the point drops.
                var standingAmount = Mathf.InverseLerpSmoothf(totalHeight, shoulderHeight, shoulderPosition.Y);
                hipPosition = shoulderPosition - forward * footLength * standingAmount;

                // 0 at elbow height and 1 at the floor; for example, with elbow height 1.0 and the
                // midpoint at 0.5, the amount is 0.5, which NewtonCrouch turns into spineBack -65,
                // shinRotation 80 and thighBack -40.
                var sittingAmount = Mathf.InverseLerp(elbowHeight, hipHeight,shoulderPosition.Y);
                NewtonCrouch(newton, sittingAmount);

                // The vertical position is kept from the pelvis after the crouch pose, so the
                // estimate sets only horizontal placement and heading.
                hipPosition.Y = pelvicTransform.position.Y;
                hipRotation = QuaternionExtensions.LookRotation(forward, Vector3.UnitY);

                pelvicTransform.position = hipPosition;
                pelvicTransform.rotation = hipRotation;

                if (constraint.DebugDraw)
                    EntitiesGizmo.DrawRay("Hip", hipPosition, hipRotation.MultiplyWithVector(Vector3.UnitZ), Color.cyan);
                
                // Copies the updated transforms into the hi pose only when that pose is shown and
                // the processor is a HumanoidPoseProcessor.
                if (newton.ShowHiPose && newton.PoseProcessor is HumanoidPoseProcessor pose) pose.CopyTransformComponentsToHiPose(humanoid, true);
            }
        }


        /// <summary>
        /// Builds a new array on every call; index 0 is always the left hand and index 1 the right,
        /// which the other methods rely on when they read handdata[0] and handdata[1].
        /// </summary>
        public static HandData[] PrepareHandData(HumanoidComponent humanoid, SmartglovesComponent left, SmartglovesComponent right) => new HandData[]
        {
            //left
            new HandData(){
                glove = left,
                handTransform = humanoid.GetBoneEntity(HumanBodyBone.LeftHand).transform,
                elbowTransform = humanoid.GetBoneEntity(HumanBodyBone.LeftLowerArm).transform,
                shoulderTranform = humanoid.GetBoneEntity(HumanBodyBone.LeftUpperArm).transform
            }, 
            //right
            new HandData(){
                glove = right,
                handTransform = humanoid.GetBoneEntity(HumanBodyBone.RightHand).transform,
                elbowTransform = humanoid.GetBoneEntity(HumanBodyBone.RightLowerArm).transform,
                shoulderTranform = humanoid.GetBoneEntity(HumanBodyBone.RightUpperArm).transform
            }
        };
        
        /// <summary>
        /// Calculates the hips position and rotation based on the dreamy magnetosphere, uses both coil pro and smartgloves
        /// </summary>
        public static float GetEstimatedTracker(out Vector3 position, out Quaternion rotation, NewtonComponent newton,
            HandData[] handdata, CoilProComponent emf, bool useBodyPose,out float levelTrust,
            bool calibrationPose = false, bool debugDraw = false, bool useLocalHandOrientation = false, bool updateLocalHandHeading = false)
        {
            // Writes each arm's measured elbow and hand, trust and candidate hip into handdata,
            // and returns the hip estimate through the out parameters. The pelvis transform is the
            // starting guess, and it is also the fallback when fewer than two arms report.
            HumanoidComponent humanoid = newton.humanoidComponent;
            TransformComponent pelvicTransform = humanoid.GetBoneEntity(HumanBodyBone.Hips).transform;

            MeshColliderComponent collider;
            pelvicTransform.entity.TryGetComponent<MeshColliderComponent>(out collider);

            Vector3 hipPoint = pelvicTransform.position;
            Quaternion hipOrientation = pelvicTransform.rotation;
            float summedInfluence = 0f;
            int activeArms = 0;

            for (int i = 0; i < handdata.Length; i++)
            {
                ref HandData hd = ref handdata[i];
                SmartglovesComponent glove = hd.glove;

                // A glove without an arm sensor is skipped entirely: its HandData keeps its
                // default fields, so influence stays 0, and it does not count toward activeArms.
                if (!glove.TryGetArmSensorInWorld(out hd.CoilArmSensor))
                    continue;

                hd.Online = !hd.CoilArmSensor.isOffline;
                

                //get hand IMU, elbow coil
                SmartGlovesNewtonRelations.GetHandPosition(glove, out var positionIMU, out var rotationIMU, out var elbowIMPosition, null);
                
                //all transforms from coil
                SmartGlovesNewtonRelations.GetEMFPositionAndRotation(hd.CoilArmSensor, out var probePosition, out var probeOrientation);//get coil IMU
                
                hd.handPosition = emf.TransformPosition(positionIMU);
                hd.handRotation = emf.TransformRotation(rotationIMU);
                hd.elbowPosition = emf.TransformPosition(elbowIMPosition);
                hd.elbowRotation = emf.TransformRotation(probeOrientation);

                // re-align IMU coordinate systeme based on coil
                if (updateLocalHandHeading | useLocalHandOrientation)
                {
                    MCUSensorComponent imuHand = glove.GetMCUComponentForSensorType((int)SensorType.IMU);

                    // Realignment is done only while the sensor is online and its relative
                    // residual is below 12.
                    if (updateLocalHandHeading && hd.Online &&
                        hd.CoilArmSensor.RelativeEmfResidual < 12f)
                    {
                        //realign IMU to EMF
                        SmartGlovesNewtonRelations.AlignImuHandToCoilHand(glove, emf, false);
                    }

                    if (useLocalHandOrientation && !imuHand.isOffline)
                    {
                        // Replaces the coil-derived hand rotation with the glove IMU's world
                        // rotation times its bone offset, but only while that IMU is online.
                        hd.handRotation = imuHand.entityWorldRotation * imuHand.boneRotatioOffset;
                    }
                }

                Vector3 dirElbowHandIMU = Vector3.Normalize(hd.handTransform.position - hd.elbowTransform.position);
                Vector3 dirElbowHandEMF = Vector3.Normalize(hd.handPosition - hd.elbowPosition);
                // Absolute mean of the vertical parts of the forearm direction in the skeleton and
                // as measured; 1 means both point straight up or down, and 0 means both are
                // horizontal.
                hd.AverageVerticality = Mathf.Abs((dirElbowHandIMU.Y + dirElbowHandEMF.Y) * 0.5f);
                 
                hd.influence = hd.CoilArmSensor.Position_Trust;


                summedInfluence += hd.influence;
                activeArms++;
                
                // Offset from the skeleton's elbow to the current pelvis; re-applied at the
                // measured elbow, it gives this arm's candidate hip.
                Vector3 delta = hipPoint - hd.elbowTransform.position;//connecting to hip

                // 0.70710677 is sin 45°, so the yaw correction is used only when the forearm is,
                // on average, less than about 45° from horizontal. It is also always used in the
                // calibration pose. A steeper forearm only translates the hips and keeps their
                // orientation.
                if (calibrationPose || hd.AverageVerticality < 0.70710677f)
                {
                    Quaternion dif = AzimuthRotation.WorldRotation(
                        hd.elbowTransform.rotation,
                        hd.elbowRotation);
                    // Keeping only the rotation about vertical means a forearm pitch or roll
                    // mismatch does not tilt the candidate hips.
                    dif = AzimuthRotation.Project(dif, Vector3.UnitY);
                    hd.hipRotation = dif * hipOrientation;
                    hd.hipPosition = hd.elbowPosition + dif.MultiplyWithVector(delta);
                }
                else
                {
                    hd.hipRotation = hipOrientation;
                    hd.hipPosition = hd.elbowPosition + delta;
                }

                hd.distanceToHip = (hd.hipPosition - hipPoint).Magnitude();

                if (debugDraw)
                    {
                        if (useBodyPose) {
                            EntitiesGizmo.DrawRay("Hip", hd.hipPosition, hd.hipRotation.MultiplyWithVector(Vector3.UnitZ), hd.glove.IsRight? Color.blue : Color.green);
                            collider?.DrawWireMesh(hd.hipPosition.ComposeMatrix(hd.hipRotation),
                                    hd.glove.IsRight? Color.blue: Color.green);
                        }
                    }

                // Diagnostics are recorded only for readings that are unsaturated, have a decided
                // flip and come from an online sensor; the probe position goes through the same
                // coil transform as the other values.
                if (!hd.CoilArmSensor.IsEMFSaturated && hd.CoilArmSensor.IsEmfFlipDecided && !hd.CoilArmSensor.isOffline)
                    emf.RecordDiagnosticsData(
                        hd.glove.guid,
                        emf.TransformPosition(probePosition),
                        hd.CoilArmSensor.RelativeEmfResidual);
                
            }

            // Stays 0 unless both arms were present, which is what Run passes on as the vertical
            // influence.
            levelTrust = 0f;

            //merge tracker positions, only if 2 arms are present
            if (activeArms == 2)
            {
                //find the influence of the trackers to overall orientation
                summedInfluence /= activeArms;

                //recalculate estimated position
                Vector3 estimatedPosition = hipPoint;
                Quaternion estimatedRotation = hipOrientation;

                // The returned hip is the pelvis moved and yawed so that the skeleton's two elbows
                // land on the measured elbows.
                RotateAndTranslateToAlign(ref estimatedPosition, ref estimatedRotation,
                    handdata[0].elbowPosition, handdata[1].elbowPosition,
                    handdata[0].elbowTransform.position, handdata[1].elbowTransform.position
                    );

                Vector3 ikPosition = hipPoint;
                Quaternion ikRotation = hipOrientation;

                // A second estimate aligns the hands instead of the elbows; it is used only to
                // measure disagreement and is never returned.
                RotateAndTranslateToAlign(ref ikPosition, ref ikRotation,
                    handdata[0].handPosition, handdata[1].handPosition,
                    handdata[0].handTransform.position, handdata[1].handTransform.position
                    );


                // Each value is the hip height implied by one hand: the current hip Y shifted by
                // that hand's measured-minus-skeleton height. The absolute difference shows how
                // much the two hands disagree vertically.
                float leftOffset = hipPoint.Y - handdata[0].handTransform.position.Y + handdata[0].handPosition.Y;
                float rightOffset = hipPoint.Y - handdata[1].handTransform.position.Y + handdata[1].handPosition.Y;
                float diffOffset = Mathf.Abs(leftOffset - rightOffset);

                // This is a plain distance despite the name; the larger of it and the vertical
                // disagreement drives the trust fade below.
                float movementSqrMagn = Vector3.Distance(ikPosition, estimatedPosition);
                float movementMax = Mathf.Max(diffOffset, movementSqrMagn);
                //default level of trust
                
                float trustLevel = Mathf.InverseLerp(0.25f, 0.01f, movementMax);
                

                //fade out the EMF trust if the hands and estimated body position is off

                if (!calibrationPose)
                {
                    // Squaring makes the fade steep: a trust level of 0.5 cuts the averaged
                    // influence to a quarter. The calibration pose skips the fade.
                    summedInfluence *= trustLevel * trustLevel;
                }

                float handDifference = Mathf.Max(
                    SmartsuitProNewtonRelations.HandDistanceToCalibrationPose(newton, true),
                    SmartsuitProNewtonRelations.HandDistanceToCalibrationPose(newton, false));
                
                // Uses the larger of the two hands' distances to the calibration pose: 1 when that
                // distance is 0.1 or less, 0 from 0.5 up.
                levelTrust = Mathf.InverseLerp(0.5f, 0.1f, handDifference);

                position = estimatedPosition;
                rotation = estimatedRotation;

                if (debugDraw && calibrationPose)
                {
                    collider?.DrawWireMesh(
                        estimatedPosition.ComposeMatrix(estimatedRotation),
                        Color.Lerp(Color.red, Color.Lerp(Color.cyan, Color.white, levelTrust),summedInfluence));
                }
            }
            else
            {
                // With fewer than two arms the pelvis is returned unchanged, and summedInfluence
                // is the raw trust of the single arm, neither averaged nor faded.
                position = hipPoint;
                rotation = hipOrientation;
            }

            return summedInfluence;
        }

        /// <summary>
        /// Leaves values below clampValue - feather as they are and returns clampValue above
        /// clampValue + feather, easing between the two. With clamp 1 and feather 0.2, 0.5 stays
        /// 0.5, 1.0 gives 0.95625 and 1.2 gives exactly 1.0, so both ends meet without a jump.
        /// </summary>
        public static float SmoothClamp(float value, float clampValue, float feather)
        {
            float start = clampValue - feather;
            if (value < start) return value;
            
            float end = clampValue + feather;
            if (value > end) return clampValue;

            float current = value - start;
            float reference = clampValue - start;
            float total = end - start;
            float normal = (1f / total) * current;

            // The inner lerp bends the linear rise toward the clamp, and the cubic weight hands
            // over fully to the clamp value as normal reaches 1.
            return start + Mathf.Lerp(
                Mathf.Lerp(current, reference * normal, normal),
                reference,
                normal * normal * normal);
        }
        /// <summary>
        /// Applies SmoothClamp to the distance from origin, so targets just past the radius are
        /// eased in rather than cut off sharply, and the direction is kept.
        /// </summary>
        private static Vector3 SmoothDistanceClamp(Vector3 position, Vector3 origin, float distance, float feather)
        {
            Vector3 offset = position - origin;
            float magnitude = offset.Magnitude();

            float clampedDistance = SmoothClamp(magnitude, distance, feather);

            return origin + offset.ClampMagnitude(clampedDistance);
        }

        /// <summary>
        /// A hard cut: the direction is kept and the length is limited to distance.
        /// </summary>
        private static Vector3 DistanceClamp(Vector3 position, Vector3 origin,float distance)
        {
            Vector3 offset = position - origin;
            return origin + offset.ClampMagnitude(distance);
        }

        /// <summary>
        /// amount scales a sitting pose linearly: 0 gives zero spine, shin and thigh angles, and 1
        /// gives -130, 160 and -80.
        /// </summary>
        private static void NewtonCrouch(NewtonComponent newton,float amount)
        {
            BalancedNewton.BalancedPose pose = new BalancedNewton.BalancedPose(BalancedNewtonPose.BalancedSitting)
            {
                spineBack = -130f * amount,
                shinRotation = 160f * amount,
                thighBack = -80f * amount
            };

            BalancedNewton.UpdateBalancedPose(newton, ref pose,false,false);
        }

        /// <summary>
        /// move and rotate the object to align to 2 positions.
        /// </summary>
        private static void RotateAndTranslateToAlign(ref Vector3 rootPoint,ref Quaternion rootRotation, 
            Vector3 primaryTargetPoint, Vector3 secondaryTargetPoint,Vector3 primaryRootPoint, Vector3 secondaryRootPoint)
        {
            // The midpoints of the two pairs are the pivots: the root keeps its offset from the
            // root midpoint, and that offset is re-placed at the target midpoint after turning.
            Vector3 targetDirection = secondaryTargetPoint - primaryTargetPoint;
            Vector3 rootDirection = secondaryRootPoint - primaryRootPoint;

            Vector3 targetDir = primaryTargetPoint + targetDirection * 0.5f;
            Vector3 rootDir = primaryRootPoint + rootDirection * 0.5f;

            Vector3 point = rootPoint - rootDir;//aim between hands
            
            // Y is zeroed before the rotation is computed, so only the horizontal heading of the
            // pair is matched and height differences between the points cause no tilt.
            targetDirection.Y = 0f;rootDirection.Y = 0f;
            Quaternion adjustRotation = Vector3Extensions.FromToRotation(rootDirection, targetDirection);
            
            // Uses the shorter of the two horizontal separations, because the heading of a pair
            // whose points nearly overlap horizontally says little.
            float length = (float)Math.Sqrt(Mathf.Min(
                new System.Numerics.Vector2(
                    targetDirection.X,
                    targetDirection.Z).LengthSquared(),
                new System.Numerics.Vector2(
                    rootDirection.X,
                    rootDirection.Z).LengthSquared()));
            
            // Yaw is fully applied when both separations are at least 0.4 and not at all below
            // 0.2; at 0.3 it is slerped halfway.
            float influenceWorldYaw = Mathf.InverseLerp(0.2f, 0.4f, length);
            adjustRotation = Quaternion.Slerp(Quaternion.Identity, adjustRotation, influenceWorldYaw);
            
            Vector3 adjustPosition = targetDir + adjustRotation.MultiplyWithVector(point);

            Quaternion adjustedRotation = adjustRotation * rootRotation;
            
            rootPoint = adjustPosition;
            rootRotation = adjustedRotation;
        }


        /// <summary>
        /// Blends the arm rotations toward the measured ones, then, for the rig-driving kinematic
        /// inputs, sets hand, elbow and foot targets and solves. Afterwards the neck and head
        /// rotations are put back near their pre-IK values.
        /// </summary>
        private static void IKPoseHands(NewtonComponent newton, Vector3 estimatedHips, HandData[] data, bool useBodyPose = true)
        {
            HumanoidComponent h = newton.humanoidComponent;
            var pelvis = h.hip.entity.transform;
            TransformComponent def = h.neck.entity.transform;
            TransformComponent chest = h.chest.entity.transform;
            var head = h.head.entity.transform;

            // The head's world rotation is saved before any solve so it can be restored at the
            // end; the solve may move the head through the chain.
            Quaternion originalHead = head.rotation;

            float ikInfluence = 1f;

            if (useBodyPose)
            {
                float width = Mathf.Abs(newton.actorProfileComponent.hipWidth);
                
                // Vertical error is weighted at a third, so the IK fades mainly on horizontal
                // drift between the current pelvis and the estimate.
                Vector3 delta = pelvis.position - estimatedHips;
                delta.Y *= 0.33f;
                // The value is 1 within one hip width and 0 beyond two; for example, with width
                // 0.3, a weighted distance of 0.45 gives 0.5 before Smooth01.
                ikInfluence = Mathf.Smooth01(Mathf.InverseLerp(width * 2f, width, delta.Length()));
                

                // Returns before touching any rotation or the kinematic model, so a body far from
                // the estimate is left as the hip step set it.
                if (ikInfluence == 0f) return;
            }

            for (int i = 0; i < data.Length; ++i)
            {
                ref HandData h2 = ref data[i];
                
                // Without a body pose the weight is always 1, so elbow and hand rotations are
                // replaced outright by the measured ones.
                h2.ikWeight = (useBodyPose ?
                    Mathf.Smooth01(h2.influence) * ikInfluence
                    : 1f);
                h2.elbowTransform.rotation = Quaternion.Lerp(h2.elbowTransform.rotation, h2.elbowRotation, h2.ikWeight);
                h2.handTransform.rotation = Quaternion.Lerp(h2.handTransform.rotation, h2.handRotation, h2.ikWeight);
            }

            // When both weights are 0, the rotation lerps changed nothing and the kinematic model
            // is not created or applied.
            if (data[0].ikWeight == 0f && data[1].ikWeight == 0f) return;
            
            var KINEMATIC_MODEL = newton.GetOrAddIfNotExistKinematicModel();

            switch (KINEMATIC_MODEL.ExtractKinematicModelInput(out float kinematicWeight))
            {
                //remaps the transitions
                case KinematicModelInput.CONTROL_RIG:
                case KinematicModelInput.TRANSIT_SKEL_TO_RIG:
                case KinematicModelInput.TRANSIT_RIG_TO_SKEL:

                    // The rig is snapped to the current skeleton before targets are set, so the
                    // solve starts from the pose produced above.
                    KINEMATIC_MODEL.SnapRigToSkeleton();

                    var fullArmLength = newton.actorProfileComponent.GetArmLength();
                    var HandLength = Mathf.Abs(newton.actorProfileComponent.HandLength);
                    // The reach limit is the arm length plus half the hand length; HandLength also
                    // serves as the feather, so with arm 0.6 and hand 0.2 nothing under 0.5 from
                    // the shoulder changes and anything past 0.9 lands at 0.7.
                    var radius = (fullArmLength + HandLength / 2f);

                    // foreach copies each HandData struct; this loop only reads it, so values
                    // written here would not reach the array.
                    foreach (var HandData in data)
                    {
                        Vector3 point = Vector3.Lerp(HandData.handTransform.position, HandData.handPosition, HandData.ikWeight);

                        if (!useBodyPose)
                        {
                            // Without a body pose the measured elbow is pinned as an IK target, so
                            // the arm bends at the measured elbow.
                            KINEMATIC_MODEL.SetTargetPosition(HandData.elbowTransform, HandData.elbowPosition, true);//pin the elbow position
                        }
                        else
                        {
                            //stop singler arm overstretch
                            var shoulderPosition = HandData.shoulderTranform.position;
                            point = DistanceClamp(point, HandData.handTransform.position, MAXIMUM_IK_DISTANCE);
                            point = SmoothDistanceClamp(point, shoulderPosition, radius, HandLength);

                            // The pre-aim side axis is +X for the right glove and -X for the left.
                            KINEMATIC_MODEL.SetPreAimChain(HandData.handTransform, 
                                Vector3.Lerp(HandData.handTransform.position, point, IK_PRE_PUSH_PULL_WEIGHT), 
                                HandData.glove.IsRight? Vector3.UnitX : -Vector3.UnitX);
                        }

                        KINEMATIC_MODEL.SetTargetPositionAndRotation(HandData.handTransform, point, HandData.handRotation, true, true);
                    }
                    
                    var lf = h.leftfoot.entity.transform;
                    Vector3 lp = lf.position;
                    // Each foot is targeted at its own current position and rotation, so the solve
                    // keeps the feet where they are while the arms pull the chain.
                    KINEMATIC_MODEL.SetTargetPositionAndRotation(lf, lp, lf.GetWorldRotation(), true, true);//force left foot sync

                    var rf = h.rightfoot.entity.transform;
                    Vector3 rp = rf.position;
                    KINEMATIC_MODEL.SetTargetPositionAndRotation(rf, rp, rf.GetWorldRotation(), true, true);//force right foot sync

                    KINEMATIC_MODEL.Solve();
                    break;
                
                // A detached rig gets no targets and no solve, but ApplyTransformations below
                // still runs in this case.
                case KinematicModelInput.RIG_DETACHED:
                    break;
            }

            KINEMATIC_MODEL.ApplyTransformations();
                
            // The variable def holds the neck transform; setting it halfway between chest and
            // original head, then restoring the head, keeps the head's pre-IK world orientation.
            def.rotation = Quaternion.Lerp(chest.rotation, originalHead, 0.5f);
            head.rotation = originalHead;
        }

        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            NewtonComponent newtonComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (!(newtonComponent is null))
            {
                // A visible body keeps its last pose; only a hidden one is reset to the reference
                // pose.
                if (!newtonComponent.GetShowNewtonBody())// only reset pose if it isnt showing
                {
                    newtonComponent.humanoidComponent.ApplyPose(newtonComponent.humanoidComponent.referencePose);
                }
            }
        }
        #endregion

        #region override accessors

        /// <summary>
        /// Per-arm working data kept in an array and modified through ref locals.
        /// GetEstimatedTracker fills the measured values, trust and candidate hip, and IKPoseHands
        /// writes ikWeight.
        /// </summary>
        public struct HandData {
            public TransformComponent elbowTransform;
            public TransformComponent handTransform;
            public TransformComponent shoulderTranform;
            public SmartglovesComponent glove;
            public MCUSensorComponent CoilArmSensor;
            public Vector3 handPosition;
            public Quaternion handRotation;
            public Vector3 elbowPosition;
            public Quaternion elbowRotation;
            /// <summary>
            /// The sensor's Position_Trust for this arm, or 0 when the glove had no arm sensor.
            /// </summary>
            public float influence;
            /// <summary>
            /// Blend factor for rotations and the hand target, set in IKPoseHands from the
            /// influence and the hip-distance factor.
            /// </summary>
            public float ikWeight;
            public float AverageVerticality;
            public Vector3 hipPosition;
            public Quaternion hipRotation;
            /// <summary>
            /// Distance from the current pelvis to this arm's candidate hip; it is computed but not
            /// read elsewhere here.
            /// </summary>
            public float distanceToHip;
            public bool Online;
        }
        #endregion
    }
}
