/*
 * Poses a humanoid's bones into preset balanced stances, driven by a small set of angle
 * parameters. A BalancedPose holds those parameters for one preset. SetPose applies a preset to
 * the calibration bones, poses the fingers, then copies the live finger rotations onto the
 * calibration bones. UpdateBalancedPose writes rotations from the hips and legs up through the
 * spine, head, shoulders, arms and hands. When it works on calibration bones it syncs them between
 * steps, so a step that reads world positions or rotations sees the earlier writes. Arm placement
 * uses arm centers of mass summed by WeightedCenterOfMass, and AdjustBalanceStep nudges knee bend
 * one small step toward a gravity target.
 */
using Entities.Animation;
using Entities.Components;
using Entities.Components.Physics;
using Entities.Helper;
using Entities.Physics;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using EntityMathematics.Extensions;
using System;
using System.Numerics;
using HumanBones = EntityTypes.Animation.HumanBodyBone;
using BalancedNewtonPose = EntityTypes.Animation.BalancedNewtonPose;
using Mathf = EntityMathematics.Mathf;

namespace Entities.Helper {
    public static class BalancedNewton {
        /// <summary>
        /// Parameters for one stance. Most fields are angles fed to Euler or AngleAxis in
        /// UpdateBalancedPose. armsDown is a factor on arm angles, wristSpace is a target distance
        /// between the hands, and minShin is the lower clamp for shinRotation.
        /// </summary>
        public struct BalancedPose {
            public BalancedNewtonPose pose;

            // Body
            public float pelvicTilt;   // spine up and down

            // Lower Body
            public float shinRotation; // bending of knees
            public float thighOut; // thighs out
            public float thighBack; // swing feet towards body
            public float thighRoll; // roll (leg in and leg out)
            public float feetOut;
            public float FootWeightDistribution; // 0.5 equal weight and 1 full weight on forwards foot

            public float spineBack; // oberkörper back and forth

            // Upper Body
            public float elbowRotation;
            public float shouldersBack;
            public float shouldersUp;
            public float wristTilt;
            public float wristPitch;
            public float wristRoll;
            public float wristSpace;

            public float elbowIn;
            public float armsDown;

            // special
            public bool handsLocal;
            public float minShin;

            /// <summary>
            /// Read only in the arm branch taken when elbowRotation is below 20, where it turns
            /// both arms forward about X by this angle.
            /// </summary>
            public float armForward;

            /// <summary>
            /// Enum values without a case fall through to the default branch and get the all-zero
            /// Default preset. Each case assigns every field before returning.
            /// </summary>
            public BalancedPose(BalancedNewtonPose pose) {
                this.pose = pose;
                switch (pose) {
                    case BalancedNewtonPose.Default:
                    default:
                        pelvicTilt = 0f;
                        shinRotation = 0;
                        thighOut = 0f;
                        thighBack = 0;
                        thighRoll = 0;
                        spineBack = 0;
                        elbowRotation = 0;
                        shouldersBack = 0;
                        shouldersUp = 0;
                        wristTilt = 0;
                        wristPitch = 0;
                        wristRoll = 0;
                        wristSpace = 0;
                        feetOut = 0;
                        FootWeightDistribution = 0;
                        elbowIn = 0;
                        armsDown = 0;
                        handsLocal = false;
                        minShin = 0;
                        armForward = 0;
                        return;

                    // TestPose keeps elbowRotation at 5, below the threshold of 20, so its arms
                    // are placed from their centers of mass. Kata's 85 takes the fixed -90°
                    // upper-arm turn instead.
                    case BalancedNewtonPose.TestPose:
                        pelvicTilt = 0f;
                        shinRotation = 5f;
                        thighOut = -1;
                        thighBack = 0;
                        thighRoll = 0;
                        spineBack = 0;
                        elbowRotation = 5;
                        shouldersBack = 15;
                        shouldersUp = 0;
                        wristTilt = 0;
                        wristPitch = 0;
                        wristRoll = 0;
                        wristSpace = 0;
                        feetOut = 5;
                        FootWeightDistribution = 0.4f;
                        elbowIn = 5;
                        armsDown = 1;
                        handsLocal = true;
                        minShin = 5;
                        armForward = 0;
                        return;

                    case BalancedNewtonPose.Kata:
                        pelvicTilt = 0f;
                        shinRotation = 5f;
                        thighOut = -1;
                        thighBack = 0;
                        thighRoll = 0;
                        spineBack = 0;
                        elbowRotation = 85;
                        shouldersBack = 15;
                        shouldersUp = 0;
                        wristTilt = 0;
                        wristPitch = 0;
                        wristRoll = 0;
                        wristSpace = 0;
                        feetOut = 5;
                        FootWeightDistribution = 0.4f;
                        elbowIn = 0;
                        armsDown = 1;
                        handsLocal = true;
                        minShin = 5;
                        armForward = 50;
                        return;
                }
            }
        }


        /// <summary>
        /// Order matters: the body pose goes onto the calibration bones first, then the fingers are
        /// posed, and only then are finger rotations copied from the live bones, so the calibration
        /// bones receive the new finger pose.
        /// </summary>
        public static void SetPose(NewtonComponent newton, BalancedNewtonPose pose = BalancedNewtonPose.TestPose, float wristSpace = 0) {
            newton.applyBalancedNewtonPose(pose, wristSpace);
            SmartGlovesNewtonRelations.PoseFingersForCalibration(newton, pose);
            newton.CopyFingerPoseToCalibrationBones();
        }

        /// <summary>
        /// Builds the preset, replaces its wristSpace with the caller's value, and poses the
        /// calibration bones without clamping, so preset angles are used as given.
        /// </summary>
        private static void applyBalancedNewtonPose(this NewtonComponent newtonComponent, BalancedNewtonPose pose, float wristSpace = 0) {
            BalancedPose balancedPose = new BalancedPose(pose);
            balancedPose.wristSpace = wristSpace;

            newtonComponent.UpdateBalancedPose(ref balancedPose, true);
        }

        /// <summary>
        /// Relies on the enum listing every finger bone contiguously, from the left thumb's first
        /// joint to the right little finger's last joint.
        /// </summary>
        private static bool IsHumanBoneFinger(HumanBones bone) {
            return bone >= HumanBones.LeftThumbProximal && bone <= HumanBones.RightLittleDistal;
        }

        /// <summary>
        /// Copies local rotations from the live finger bones into the matching calibration
        /// transforms. Non-finger bones and bones with no mapped entity are skipped, and all
        /// calibration transforms are synced once after the loop.
        /// </summary>
        private static void CopyFingerPoseToCalibrationBones(this NewtonComponent newton) {
            HumanoidComponent humanoid = newton.humanoidComponent;

            foreach (var boneEntityPair in humanoid.entitybones) {
                var bone = boneEntityPair.Key;
                if (!IsHumanBoneFinger(bone)) continue;

                var entityReference = boneEntityPair.Value;
                if (entityReference.entity == null) continue;

                var entityTransform = entityReference.entity.transform;
                var calibrationTransform = newton.GetCalibrationPoseTransform(bone);
                calibrationTransform.SetLocalRotation(entityTransform.localRotation);
            }

            newton.SyncAllCalibrationTransforms();
        }

        /// <summary>
        /// Adds weight × world center of mass to COMSum and the weight to weightSum; a bone without
        /// a CenterOfMassComponent adds nothing. With calibration bones the center comes from the
        /// calibration transform: its world position plus its rotation applied to the component's
        /// local offset scaled by uniformScale. The component itself is still looked up on the live
        /// bone entity.
        /// </summary>
        private static void WeightedCenterOfMass(this NewtonComponent newton, HumanBones b, ref float weightSum, ref Vector3 COMSum, bool useCalibrationBones) {
            CenterOfMassComponent centerOfMassComponent = newton.humanoidComponent.GetBoneEntity(b)?.GetComponent<CenterOfMassComponent>();
            if (centerOfMassComponent != null) {
                if (useCalibrationBones) {
                    EntityTypes.ITransform transform = BoneTransform(newton, b, useCalibrationBones);
                    COMSum += (transform.GetWorldPosition() + (transform.GetWorldRotation().MultiplyWithVector(centerOfMassComponent.LocalPosition * transform.uniformScale))) * centerOfMassComponent.Weight;
                }
                else COMSum += centerOfMassComponent.GetCenterOfMass() * centerOfMassComponent.Weight;
                weightSum += centerOfMassComponent.Weight;
            }
        }

        /// <summary>
        /// Weighted mean over upper arm, lower arm and hand. For example, weights 2 and 1 at X = 0
        /// and X = 3 (hand contributing nothing) give (0·2 + 3·1) / 3 = 1.
        /// </summary>
        private static Vector3 GetArmCenterOfMass(this NewtonComponent newton, bool rightArm, bool useCalibrationBones) {
            Vector3 COMSum = Vector3.Zero;
            float weightSum = 0;

            newton.WeightedCenterOfMass(rightArm ? HumanBones.RightUpperArm : HumanBones.LeftUpperArm, ref weightSum, ref COMSum, useCalibrationBones);
            newton.WeightedCenterOfMass(rightArm ? HumanBones.RightLowerArm : HumanBones.LeftLowerArm, ref weightSum, ref COMSum, useCalibrationBones);
            newton.WeightedCenterOfMass(rightArm ? HumanBones.RightHand : HumanBones.LeftHand, ref weightSum, ref COMSum, useCalibrationBones);

            return COMSum / weightSum;
        }

        /// <summary>
        /// The live bone's transform, or null when the bone has no entity.
        /// </summary>
        private static TransformComponent Bone(this NewtonComponent newton, HumanBones b) => newton.humanoidComponent.GetBoneEntity(b)?.transform;
        private static EntityTypes.ITransform BoneTransform(this NewtonComponent newton, HumanBones b, bool getCalibrationBone) {
            if (getCalibrationBone) return newton.GetCalibrationPoseTransform(b);
            // An unmapped bone (the stock actor has no UpperChest or HeadTop) gets a fresh
            // default transform, as GetCalibrationPoseTransform gives.
            else return (EntityTypes.ITransform)newton.humanoidComponent.GetBoneEntity(b)?.transform ?? new EntityTypes.Transform();
        }

        /// <summary>
        /// Overwrites bone rotations, and the hips' local position, in a fixed order, either on the
        /// calibration transforms or on the live bones. When clampValues is set, the clamped values
        /// are written back into the caller's struct through the ref.
        /// </summary>
        public static void UpdateBalancedPose(this NewtonComponent newton, ref BalancedPose balancedPose, bool useCalibrationBones = true, bool clampValues = false) {
            Entity entity = newton.entity;
            TransformComponent entityTransform = entity.transform;
            // Stays identity throughout, so every product with globalRot below leaves the other
            // rotation unchanged.
            System.Numerics.Quaternion globalRot = System.Numerics.Quaternion.Identity;

            // Picks the arm placement method: below 20 degrees of elbow bend, the arms are aimed
            // from their centers of mass; otherwise they get a fixed turn about their own X axis.
            bool neck = balancedPose.elbowRotation < 20;

            if (clampValues) {
                // Example: shinRotation 150 becomes 130, and 2 with minShin 5 becomes 5.
                balancedPose.shinRotation = Mathf.Clamp(balancedPose.shinRotation, balancedPose.minShin, 130f);

                balancedPose.thighBack = Mathf.Clamp(balancedPose.thighBack, -30f, 30f);
                balancedPose.pelvicTilt = Mathf.Clamp(balancedPose.pelvicTilt, -30f, 30f);
                balancedPose.spineBack = Mathf.Clamp(balancedPose.spineBack, -90f, 90f);
            }

            // Get Bones
            EntityTypes.ITransform upperArmL = BoneTransform(newton, HumanBones.LeftUpperArm, useCalibrationBones);
            EntityTypes.ITransform upperArmR = BoneTransform(newton, HumanBones.RightUpperArm, useCalibrationBones);

            EntityTypes.ITransform upperLegL = BoneTransform(newton, HumanBones.LeftUpperLeg, useCalibrationBones);
            EntityTypes.ITransform upperLegR = BoneTransform(newton, HumanBones.RightUpperLeg, useCalibrationBones);
            EntityTypes.ITransform lowerLegL = BoneTransform(newton, HumanBones.LeftLowerLeg, useCalibrationBones);
            EntityTypes.ITransform lowerLegR = BoneTransform(newton, HumanBones.RightLowerLeg, useCalibrationBones);

            EntityTypes.ITransform footL = BoneTransform(newton, HumanBones.LeftFoot, useCalibrationBones);
            EntityTypes.ITransform footR = BoneTransform(newton, HumanBones.RightFoot, useCalibrationBones);
            EntityTypes.ITransform toesL = BoneTransform(newton, HumanBones.LeftToes, useCalibrationBones);
            EntityTypes.ITransform toesR = BoneTransform(newton, HumanBones.RightToes, useCalibrationBones);

            EntityTypes.ITransform hipsT = BoneTransform(newton, HumanBones.Hips, useCalibrationBones);
            EntityTypes.ITransform SpineM2 = BoneTransform(newton, HumanBones.Spine, useCalibrationBones);
            EntityTypes.ITransform SpineM1 = BoneTransform(newton, HumanBones.Chest, useCalibrationBones);
            EntityTypes.ITransform SpineP1 = BoneTransform(newton, HumanBones.UpperChest, useCalibrationBones);
            EntityTypes.ITransform SpineP2 = BoneTransform(newton, HumanBones.Neck, useCalibrationBones);
            EntityTypes.ITransform HeadT = BoneTransform(newton, HumanBones.Head, useCalibrationBones);
            EntityTypes.ITransform HeadTopT = BoneTransform(newton, HumanBones.HeadTop, useCalibrationBones);

            EntityTypes.ITransform ShoulderL = BoneTransform(newton, HumanBones.LeftShoulder, useCalibrationBones);
            EntityTypes.ITransform ShoulderR = BoneTransform(newton, HumanBones.RightShoulder, useCalibrationBones);

            EntityTypes.ITransform lowerArmL = BoneTransform(newton, HumanBones.LeftLowerArm, useCalibrationBones);
            EntityTypes.ITransform lowerArmR = BoneTransform(newton, HumanBones.RightLowerArm, useCalibrationBones);

            EntityTypes.ITransform handL = BoneTransform(newton, HumanBones.LeftHand, useCalibrationBones);
            EntityTypes.ITransform handR = BoneTransform(newton, HumanBones.RightHand, useCalibrationBones);

            // ****** SET POSE ******

            var centerofMassLeftShin = Bone(newton, HumanBones.LeftFoot);
            // TOP BOTTOM
            if (useCalibrationBones) {
                newton.SyncAllCalibrationTransforms();
            }
            ICollider centerOfMass = centerofMassLeftShin.entity.GetComponentWithInterface<ICollider>();
            // With no collider on the foot, the lowest point falls back to the origin, so
            // standingFeetPosition becomes the foot's world Y.
            Bounds bounds = centerOfMass?.GetAABB() ?? new Bounds();
            Vector3 lowestPoint = centerOfMass?.LowestPoint() ?? Vector3.Zero;
            // The foot's height above its collider's lowest point, taken before any rotation is
            // written; for example, foot Y 0.10 over a lowest point at 0.02 gives 0.08.
            float standingFeetPosition = centerofMassLeftShin.GetWorldPosition().Y - lowestPoint.Y;

            if (useCalibrationBones) {
                newton.SyncAllCalibrationTransforms();
            }

            Vector3 hipPosition = Vector3.Lerp(
                (footL.GetWorldPosition() + footR.GetWorldPosition()) / 2.0f,
                (toesL.GetWorldPosition() + toesR.GetWorldPosition()) / 2.0f,
                balancedPose.FootWeightDistribution
                );
            hipPosition.Y = 0;

            // Feet are set in world space, so they ignore the leg rotations. feetOut 5 gives yaws
            // of 175 and 185, turning the toes out symmetrically.
            System.Numerics.Quaternion leftFootRotation = globalRot * NumericsExtension.Euler(90, 180 - balancedPose.feetOut, 0);
            System.Numerics.Quaternion rightFootRotation = globalRot * NumericsExtension.Euler(90, 180 + balancedPose.feetOut, 0);
            System.Numerics.Quaternion footTempFix = globalRot * NumericsExtension.Euler(0, 0, 180);
            // World Z axis, because globalRot is identity; used as the hinge for lowering and
            // spreading the arms.
            Vector3 axis = globalRot.MultiplyWithVector(Vector3.UnitZ);

            hipsT.SetLocalRotation(NumericsExtension.Euler(balancedPose.pelvicTilt, 0, 0));
            lowerLegL.SetLocalRotation(NumericsExtension.Euler(new Vector3(0, 0, balancedPose.shinRotation)));
            // The shins and thighs are mirrored by sign, so one parameter bends both legs the same
            // way.
            lowerLegR.SetLocalRotation(NumericsExtension.Euler(new Vector3(0, 0, -balancedPose.shinRotation)));

            upperLegL.SetLocalRotation(NumericsExtension.Euler(balancedPose.thighOut, 90, balancedPose.thighBack) * NumericsExtension.Euler(0, -balancedPose.thighRoll, 0));
            upperLegR.SetLocalRotation(NumericsExtension.Euler(balancedPose.thighOut, -90, -balancedPose.thighBack) * NumericsExtension.Euler(0, balancedPose.thighRoll, 0));

            footL.SetWorldRotation(leftFootRotation);
            footR.SetWorldRotation(rightFootRotation);

            // pelvicTilt is subtracted so the top of the spine counters the hip pitch. With
            // pelvicTilt 10 and spineBack 0, the neck pitches by -10 relative to the hips.
            System.Numerics.Quaternion spineBackRot = hipsT.GetWorldRotation() * NumericsExtension.Euler(-balancedPose.spineBack - balancedPose.pelvicTilt, 0, 180);
            // Quaternion (0, 0, 1, 0) is a 180° turn about Z, the same roll applied in
            // spineBackRot, so backForward is the spine with no bend.
            System.Numerics.Quaternion backForward = hipsT.GetWorldRotation() * new System.Numerics.Quaternion(0, 0, 1, 0);

            // The bend is spread over the spine chain: a quarter at Spine, half at Chest, three
            // quarters at UpperChest and all of it at Neck. Quaternion.Lerp returns a normalized
            // result.
            SpineM2.SetWorldRotation(System.Numerics.Quaternion.Lerp(backForward, spineBackRot, 0.25f));
            SpineM1.SetWorldRotation(System.Numerics.Quaternion.Lerp(backForward, spineBackRot, 0.5f));
            SpineP1.SetWorldRotation(System.Numerics.Quaternion.Lerp(backForward, spineBackRot, 0.75f));
            SpineP2.SetWorldRotation(spineBackRot);

            // The head goes two thirds of the way from the neck's rotation toward the fixed
            // upright rotation that HeadTop takes fully.
            HeadT.SetWorldRotation(System.Numerics.Quaternion.Lerp(spineBackRot, footTempFix, 0.66f));

            HeadTopT.SetWorldRotation(footTempFix);

            if (useCalibrationBones) {
                newton.SyncAllCalibrationTransforms();
            }

            var positionCenter = (footL.GetWorldPosition() + footR.GetWorldPosition()) / 2.0f;
            var positionPelvis = hipsT.GetWorldPosition();
            // Lifts the hips by the drop between pelvis and feet midpoint plus the foot-to-ground
            // height measured earlier. Example: pelvis Y 0.90, feet midpoint 0.05 and standing
            // height 0.08 give 0.93. The local X and Z of the hips are reset to zero.
            var displacement = new Vector3(0, standingFeetPosition + positionPelvis.Y - positionCenter.Y, 0);
            hipsT.SetLocalPosition(displacement);

            if (useCalibrationBones) {
                newton.SyncAllCalibrationTransforms();
            }

            // Place Shoulders
            ShoulderL.SetLocalRotation(NumericsExtension.Euler(0, balancedPose.shouldersBack, 90 - balancedPose.shouldersUp));
            ShoulderR.SetLocalRotation(NumericsExtension.Euler(0, -balancedPose.shouldersBack, -90 + balancedPose.shouldersUp));

            if (useCalibrationBones) {
                newton.SyncAllCalibrationTransforms();
            }

            // The upper arms start from a fixed world rotation, then are yawed by elbowIn,
            // mirrored per side.
            upperArmL.SetWorldRotation(NumericsExtension.Euler(90.0f, 90.0f, 0) * NumericsExtension.Euler(0, -balancedPose.elbowIn, 0));
            upperArmR.SetWorldRotation(NumericsExtension.Euler(90.0f, -90.0f, 0) * NumericsExtension.Euler(0, balancedPose.elbowIn, 0));

            if (useCalibrationBones) {
                newton.SyncAllCalibrationTransforms();
            }

            // Bend Elbow
            lowerArmL.SetLocalRotation(NumericsExtension.Euler(0, 0, -balancedPose.elbowRotation));
            lowerArmR.SetLocalRotation(NumericsExtension.Euler(0, 0, balancedPose.elbowRotation));

            // Local hand rotations set here follow the arm moves below. The other branch clears
            // them now, and world hand rotations are written at the end, after the arms are final.
            if (balancedPose.handsLocal) {
                // Hand Rotation
                handL.SetLocalRotation(NumericsExtension.Euler(balancedPose.wristTilt, -balancedPose.wristRoll, -balancedPose.wristPitch));
                handR.SetLocalRotation(NumericsExtension.Euler(balancedPose.wristTilt, balancedPose.wristRoll, balancedPose.wristPitch));
            } else {
                // Hand Rotation
                handL.SetLocalRotation(System.Numerics.Quaternion.Identity);
                handR.SetLocalRotation(System.Numerics.Quaternion.Identity);
            }

            if (useCalibrationBones) {
                newton.SyncAllCalibrationTransforms();
            }

            // Each arm is rotated so that the direction from shoulder joint to arm center of mass
            // is pointed along ∓X, lowered back by the measured angle from straight down times
            // armsDown, then turned forward by armForward. With armsDown 0 there is no lowering
            // offset.
            if (neck) {
                // Compute center of mass of the left and right arm, the algorithm respects hierarchical dependency also
                Vector3 centerOfMassLeftArm = newton.GetArmCenterOfMass(false, useCalibrationBones);
                Vector3 centerOfMassRightArm = newton.GetArmCenterOfMass(true, useCalibrationBones);

                // Compute direction to center of mass, relative to their current respective positions
                Vector3 upperarmtolowerarmL = centerOfMassLeftArm - upperArmL.GetWorldPosition();
                Vector3 upperarmtolowerarmR = centerOfMassRightArm - upperArmR.GetWorldPosition();

                // Overall arm progress forwards
                System.Numerics.Quaternion forwardBackRotation = globalRot * NumericsExtension.Euler(-balancedPose.armForward, 0, 0);

                // The angle is measured before any arm rotation in this branch, so it reflects the
                // arm as placed by elbowIn and the elbow bend.
                float upToLowerLeftAngle = Vector3Extensions.Angle(upperarmtolowerarmL, -Vector3.UnitY);
                System.Numerics.Quaternion upToLowerLeft = Vector3Extensions.FromToRotation(upperarmtolowerarmL, globalRot.MultiplyWithVector(-Vector3.UnitX));
                System.Numerics.Quaternion upToLowerLeftOffset = NumericsExtension.AngleAxis(upToLowerLeftAngle * balancedPose.armsDown, axis);
                upperArmL.SetWorldRotation(forwardBackRotation * upToLowerLeftOffset * upToLowerLeft * upperArmL.GetWorldRotation());

                float upToLowerRightAngle = NumericsExtension.Angle(upperarmtolowerarmR, -Vector3.UnitY);

                System.Numerics.Quaternion upToLowerRight = Vector3Extensions.FromToRotation(upperarmtolowerarmR, globalRot.MultiplyWithVector(Vector3.UnitX));
                System.Numerics.Quaternion upToLowerRightOffset = NumericsExtension.AngleAxis(upToLowerRightAngle * balancedPose.armsDown, -axis);
                upperArmR.SetWorldRotation(forwardBackRotation * upToLowerRightOffset * upToLowerRight * upperArmR.GetWorldRotation());
            } else {
                // Post-multiplied, so the turn is about the arm's own X axis. armsDown 1 gives
                // -90°, and 0 leaves the arm unturned.
                upperArmL.SetWorldRotation(upperArmL.GetWorldRotation() * NumericsExtension.AngleAxis(-90 * balancedPose.armsDown, Vector3.UnitX));
                upperArmR.SetWorldRotation(upperArmR.GetWorldRotation() * NumericsExtension.AngleAxis(-90 * balancedPose.armsDown, Vector3.UnitX));
            }

            // Wrist Space
            if (balancedPose.wristSpace > 0) {
                if (useCalibrationBones) {
                    newton.SyncAllCalibrationTransforms();
                }

                Vector3 handPosL = handL.GetWorldPosition();
                Vector3 handPosR = handR.GetWorldPosition();
                Vector3 upperarmPosL = upperArmL.GetWorldPosition();

                Vector3 dirHand = handPosR - handPosL;
                float distanceHand = dirHand.Magnitude();

                // Half of the gap between current and wanted hand distance, one share per arm; a
                // negative value flips the turn direction.
                float diff = (distanceHand - balancedPose.wristSpace) / 2f;

                // Measured from the upper-arm joint straight to the hand, so it is the whole arm's
                // reach, not the bone's length.
                float upperArmLength = Vector3.Distance(handPosL, upperarmPosL);

                // Example: hands 0.5 apart with wristSpace 0.3 give diff 0.1; with a reach of 0.6,
                // atan(0.1 / 0.6) ≈ 9.46°.
                float openingAngle = (float)(System.Math.Atan((1f / upperArmLength) * diff)) * Mathf.Rad2Deg;
                System.Numerics.Quaternion tempRot = NumericsExtension.AngleAxis(openingAngle, axis);

                upperArmL.SetWorldRotation(tempRot * upperArmL.GetWorldRotation());
                upperArmR.SetWorldRotation(System.Numerics.Quaternion.Inverse(tempRot) * upperArmR.GetWorldRotation());
            }

            // Hands in world space, with a ±90° offset on wristRoll, applied after the arms are
            // final so arm moves do not alter them.
            if (!balancedPose.handsLocal) {
                if (useCalibrationBones) {
                    newton.SyncAllCalibrationTransforms();
                }

                // Hand Rotation
                handL.SetWorldRotation(globalRot * NumericsExtension.Euler(balancedPose.wristTilt, -balancedPose.wristRoll - 90f, -balancedPose.wristPitch));
                handR.SetWorldRotation(globalRot * NumericsExtension.Euler(balancedPose.wristTilt, balancedPose.wristRoll + 90f, balancedPose.wristPitch));
            }

            if (useCalibrationBones) {
                newton.SyncAllCalibrationTransforms();
            }
        }

        /// <summary>
        /// One step of a balance loop, meant to be called repeatedly. It moves shinRotation by 0.01
        /// toward bringing the center of mass, in the entity's local space, to the target's local
        /// Z.
        /// </summary>
        public static void AdjustBalanceStep(NewtonComponent newton, CenterOfMassComponent centerOfMass, Vector3 targetOfGravity, ref BalancedPose balancedPose) {
            Entity entity = newton.entity;
            TransformComponent entityTransform = entity.transform;

            Vector3 COMLocal = entityTransform.InverseTransformPoint(centerOfMass.GetCenterOfMass());
            float zOffset = Mathf.Abs(Mathf.Abs(COMLocal.Z) - Mathf.Abs(targetOfGravity.Z)) * 10;

            TransformComponent rightLowerLeg = Bone(newton, HumanBones.RightLowerLeg);
            float lastPositionR = rightLowerLeg.position.Z;

            // targetOfGravity is taken as a world point here and converted into the entity's local
            // space.
            Vector3 localTargetOfGravity = entityTransform.InverseTransformPoint(targetOfGravity);

            // A center of mass behind the target bends the knees more; equal or ahead bends them
            // less, so exact equality still steps down.
            if (COMLocal.Z < localTargetOfGravity.Z) {
                balancedPose.shinRotation += 0.010f;
            } else {
                balancedPose.shinRotation -= 0.010f;
            }
        }
    }
}
