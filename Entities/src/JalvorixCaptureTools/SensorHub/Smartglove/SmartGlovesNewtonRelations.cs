/*
 * Relates a sensor glove's MCU sensors to a humanoid rig's hand. Addresses 0–4 are fingers, 5 and
 * 6 are the ARM_BONE_ID and HAND_BONE_ID sensors, and address 7 supplies the room-space EMF pose.
 * The pose path runs GetEMFPositionAndRotation (raw pose of sensor 7 plus the stored spaceflip and
 * forward correction) into GetHandPosition, which walks back through the arm and hand sensors'
 * stored offsets, then into GetHandSpaceAxi, whose position and axes feed the pair, forward,
 * ground and hand-sync calibrations. Calibration results live on the MCU components
 * (positionOffset, calibrationOffset, raw forward direction, spaceflip, spaceRotation), so each
 * later reconstruction depends on which calibrations have already run. CalibrateStraightHand poses
 * the rig hand, aligns the glove entity to it and derives offsets, while the nested
 * SmartglovesCalibration class derives hand sensor offsets from three captured poses. The
 * remaining methods draw gizmos or toggle constraint and rig settings.
 */
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.Persistence;
using Entities.Physics;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using System;
using System.Collections.Generic;
using System.Numerics;
using Serilog;
using Entities.Persistence.IWorld;

namespace Entities.JalvorixCaptureTools.SensorHub.Smartglove
{
    public static class SmartGlovesNewtonRelations
    {
        /// <summary>
        /// Shared logger tagged with this class; only the horizontal-alignment helpers use it,
        /// while the calibration routines fetch a NewtonComponent logger at each error.
        /// </summary>
        public static readonly ILogger _logger = Logger.GetLogger().ForContext(typeof(SmartGlovesNewtonRelations));

        // For calibration
        private static readonly Vector3[] s_fingerBoneOffset =
        {
          new Vector3(0f, -0.016f, -0.0125f),
          new Vector3(0f, -0.015f, -0.012f),
          new Vector3(0f, -0.016f, -0.012f),
          new Vector3(0f, -0.016f, -0.012f),
          new Vector3(0f, -0.015f, -0.012f),
          new Vector3(0f, -0.24f, -0.023f),
          new Vector3(0.007f, -0.05f, -0.02f)
        };

        /// <summary>
        /// Looks up the default on-bone sensor position for a sensor address, using the same 0–6
        /// numbering as the ID constants below. For a right glove only X is mirrored: address 6
        /// gives (0.007, -0.05, -0.02) on the left and (-0.007, -0.05, -0.02) on the right. An
        /// address of 7 or more falls past the seven-entry table and yields Vector3.Zero.
        /// </summary>
        public static Vector3 GetDefaultPositionOffset(int fingerIndex, bool IsRight)
        {
            if (fingerIndex < s_fingerBoneOffset.Length)
            {
                var posOffset = s_fingerBoneOffset[fingerIndex];
                if (IsRight)
                {
                    // posOffset is a copy of the table entry because Vector3 is a struct, so
                    // negating X here leaves s_fingerBoneOffset unchanged.
                    posOffset.X = -posOffset.X;
                }
                return posOffset;
            }
            return Vector3.Zero;
        }
        /// <summary>
        /// Default Euler-style rotation offset for the hand (address 6) sensor. A right glove
        /// negates Y and Z, giving (0, -5, 15) against the left's (0, 5, -15), which is the same
        /// mirroring SetSidedRotation applies.
        /// </summary>
        public static Vector3 GetDefaultHubRotationOffset(bool IsRight)
        {
            var rotationOffset = new Vector3(0.0f, 5f, -15.0f);
            if (IsRight) return new Vector3(rotationOffset.X, -rotationOffset.Y, -rotationOffset.Z);
            return rotationOffset;
        }

        // Bones identifiers on smartgloves bone chains
        private const byte THUMB_FINGER_ID = 0;
        private const byte INDEX_FINGER_ID = 1;
        private const byte MIDDLE_FINGER_ID = 2;
        private const byte RING_FINGER_ID = 3;
        private const byte LITTLE_FINGER_ID = 4;
        /// <summary>
        /// These byte values double as MCU sensor addresses and as indices into LeftHandDrivenBones
        /// and s_fingerBoneOffset. Address 7 has no constant and is written literally as 0x07 or 7
        /// wherever the room-space EMF pose is read.
        /// </summary>
        private const byte ARM_BONE_ID = 5;
        private const byte HAND_BONE_ID = 6;

        /// <summary>
        /// Smoothing factor of about one third, passed to SetSmoothForwardDirection when
        /// AlignImuHandToCoilHand is asked to smooth.
        /// </summary>
        private const float HANDSYNC_IMU_TO_COIL_SMOOTH = 0.33333334f;

        /// <summary>
        /// Indexed by sensor address, so entry i is the left-side bone that sensor i drives. SIDE
        /// turns an entry into the right-side bone. Entry 7 is LastBone, so indexing with address 7
        /// does not throw.
        /// </summary>
        public static readonly HumanBodyBone[] LeftHandDrivenBones =
        {
            HumanBodyBone.LeftThumbIntermediate,
            HumanBodyBone.LeftIndexIntermediate,
            HumanBodyBone.LeftMiddleIntermediate,
            HumanBodyBone.LeftRingIntermediate,
            HumanBodyBone.LeftLittleIntermediate,
            HumanBodyBone.LeftLowerArm,
            HumanBodyBone.LeftHand,
            HumanBodyBone.LastBone
        };

        /// <summary>
        /// Proximal bones of the five fingers, indexed by finger address 0–4. The aiming loops
        /// visit 1–4 only and treat the thumb separately.
        /// </summary>
        public static readonly HumanBodyBone[] LeftHandRootBones =
        {
            HumanBodyBone.LeftThumbProximal,
            HumanBodyBone.LeftIndexProximal,
            HumanBodyBone.LeftMiddleProximal,
            HumanBodyBone.LeftRingProximal,
            HumanBodyBone.LeftLittleProximal,
        };

        /// <summary>
        /// Poses both hands through the bool overload, right first and then left.
        /// </summary>
        public static void PoseFingersForCalibration(NewtonComponent newton, BalancedNewtonPose pose = BalancedNewtonPose.WideHand)
        {
            PoseFingersForCalibration(newton, true);
            PoseFingersForCalibration(newton, false);
        }

        /// <summary>
        /// Local axis along which a finger bone points. AimFinger puts local -Y on its aim
        /// direction, which matches this axis, and FingerPose.direction is measured along it.
        /// </summary>
        private static Vector3 FINGERFORWARD => new(0f, -1f, 0f);

        /// <summary>
        /// Resets the hand to the spread, straight pose, then aims the index through little
        /// proximal bones along the hand's world -Y, using each finger's current right axis as its
        /// roll handle. It does nothing when the rig has no humanoid component.
        /// </summary>
        public static void PoseFingersForCalibration(NewtonComponent newton, bool IsRight)
        {
            var humanoid = newton.humanoidComponent;
            if (humanoid is not null)
            {
                // Assumes that fingers are closed
                PoseFingersInHand(humanoid, IsRight);

                // Point the proximial phalanges orthogonal to the arm
                var handbone = GetBone(HumanBodyBone.LeftHand, newton, IsRight);
                // Read after PoseFingersInHand has reset the hand bone's local rotation to
                // identity, so this direction follows the lower arm rather than any earlier wrist
                // bend.
                Vector3 gravityDirection = (handbone.rotation).MultiplyWithVector(-Vector3.UnitY);

                // Starts at 1, so the thumb keeps the fixed proximal rotation PoseFingersInHand
                // gave it.
                for (int fingerIndex = 1; fingerIndex < 5; fingerIndex++)
                {
                    var finger = GetBone(LeftHandRootBones[fingerIndex], newton, IsRight);
                    finger.rotation = AimFinger(gravityDirection, finger.right);
                }
            }
        }

        /// <summary>
        /// Convenience overload that forwards to the humanoid version and does nothing when the rig
        /// has no humanoid component.
        /// </summary>
        public static void PoseFingersInHand(NewtonComponent newton, bool IsRight, float width = 0.0f, bool onlymetacarpals = false)
        {
            var humanoid = newton.humanoidComponent;
            if (humanoid is not null) PoseFingersInHand(humanoid, IsRight, width, onlymetacarpals);
        }

        /// <summary>
        /// Writes local rotations for one hand. The hand bone is reset, the metacarpals are spread
        /// by a width-dependent angle and, unless onlymetacarpals is set, every thumb and finger
        /// segment below the knuckles is straightened. A width of 0 or less keeps the default
        /// spread of 10.
        /// </summary>
        internal static void PoseFingersInHand(HumanoidComponent humanoid, bool IsRight, float width = 0.0f, bool onlymetacarpals = false)
        {
            // Assumes that fingers are closed
            if (humanoid is not null)
            {
                // Defaults for average hand
                var widthDistance = 10f;

                // width is scaled against 0.0565 and the hand bone's lossy scale. For example,
                // width 0.0678 with scale 1 gives 0.0678 / 0.0565 × 1 × 10 = 12 as the spread
                // value.
                if (width > 0.0f) // Its a longer hand
                {
                    var scale = BoneScale(humanoid, HumanBodyBone.LeftHand, IsRight);
                    widthDistance = width / 0.0565f * scale * widthDistance;
                }

                // Fingers spread
                ZeroRotatation(humanoid, HumanBodyBone.LeftHand, IsRight);
                // The thumb proximal rotation is fixed and not tied to width. SetSidedRotation
                // mirrors it for a right hand.
                SetSidedRotation(humanoid, HumanBodyBone.LeftThumbProximal, IsRight, new Vector3(30f, 30, -90f));
                // Index, ring and little metacarpals fan out by +w, −w and −2w on the Y component
                // around the middle finger, which stays at zero. With the default w = 10 that
                // gives Y values of 10, 0, −10 and −20 from index to little.
                SetSidedRotation(humanoid, HumanBodyBone.LeftIndexMetacarpal, IsRight, new Vector3(0f, widthDistance, -1.25f));
                SetSidedRotation(humanoid, HumanBodyBone.LeftMiddleMetacarpal, IsRight, new Vector3(0f, 0f, 0f));
                SetSidedRotation(humanoid, HumanBodyBone.LeftRingMetacarpal, IsRight, new Vector3(3f, -widthDistance, 2.5f));
                SetSidedRotation(humanoid, HumanBodyBone.LeftLittleMetacarpal, IsRight, new Vector3(7, -widthDistance * 2, 5f));

                // Optionally early out if we only want to move the knuckles
                if (onlymetacarpals)
                    return;

                // Straigten fingers
                ZeroRotatation(humanoid, HumanBodyBone.LeftThumbIntermediate, IsRight);
                // The thumb's proximal bone is left out of this group, so it keeps the spread pose
                // set above, while its intermediate and distal bones are straightened.
                ZeroRotatation(humanoid, HumanBodyBone.LeftIndexProximal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftMiddleProximal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftRingProximal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftLittleProximal, IsRight);

                ZeroRotatation(humanoid, HumanBodyBone.LeftIndexIntermediate, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftMiddleIntermediate, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftRingIntermediate, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftLittleIntermediate, IsRight);

                ZeroRotatation(humanoid, HumanBodyBone.LeftThumbDistal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftIndexDistal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftMiddleDistal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftRingDistal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftLittleDistal, IsRight);
                // Straigten fingers - End
            }
        }

        /// <summary>
        /// Converts an azimuth-vector description through AzimuthRotation.AzimuthVectorToRotation
        /// and writes it as the bone's local rotation. For a right hand Y and Z are negated first,
        /// so (0, 10, -1.25) becomes (0, -10, 1.25). This mirroring matches
        /// GetDefaultHubRotationOffset.
        /// </summary>
        internal static void SetSidedRotation(HumanoidComponent humanoid, HumanBodyBone leftbone, bool IsRight, Vector3 azimuthvectorRotation)
        {
            if (IsRight)
            {
                azimuthvectorRotation.Y *= -1;
                azimuthvectorRotation.Z *= -1;
            }

            humanoid.GetBoneEntity(SIDE(leftbone, IsRight)).transform.localRotation = AzimuthRotation.AzimuthVectorToRotation(azimuthvectorRotation);
        }

        /// <summary>
        /// Uses only the X component of lossy scale, so the result is meaningful only while the
        /// hand bone is scaled uniformly.
        /// </summary>
        private static float BoneScale(HumanoidComponent humanoid, HumanBodyBone leftbone, bool IsRight)
        {
            return humanoid.GetBoneEntity(SIDE(leftbone, IsRight)).transform.lossyScale.X;
        }

        /// <summary>
        /// Identity local rotation makes the bone follow its parent exactly.
        /// </summary>
        private static void ZeroRotatation(HumanoidComponent humanoid, HumanBodyBone leftbone, bool IsRight)
        {
            humanoid.GetBoneEntity(SIDE(leftbone, IsRight)).transform.localRotation = Quaternion.Identity;
        }

        /// <summary>
        /// The side comes from the glove's IsRight. Each step is null-propagating, so a missing
        /// rig, humanoid or bone entity yields null instead of throwing.
        /// </summary>
        private static TransformComponent GetBone(this SmartglovesComponent smartgloves, HumanBodyBone leftbone, NewtonComponent newton)
        {
            return newton?.humanoidComponent?.GetBoneEntity(SIDE(leftbone, smartgloves.IsRight))?.transform;
        }

        /// <summary>
        /// Gives the world point where a sensor should sit on its bone. The calibrated offset
        /// stored on the MCU is used by default; calibrated = false uses the default table instead.
        /// Vector3.Zero is returned when the bone cannot be found. fingerIndex also indexes
        /// LeftHandDrivenBones, so values above 7 throw.
        /// </summary>
        public static Vector3 GetSensorPositionOnBone(this SmartglovesComponent smartgloves, byte fingerIndex, NewtonComponent newton, bool calibrated = true)
        {
            var bone = GetBone(smartgloves, LeftHandDrivenBones[fingerIndex], newton);
            Vector3 positionOffset = calibrated ? smartgloves.GetMCUComponentForSensorType(fingerIndex).positionOffset : GetDefaultPositionOffset(fingerIndex, smartgloves.IsRight);
            if (bone != null) return bone.TransformPoint(positionOffset);
            return Vector3.Zero;
        }

        /// <summary>
        /// Same lookup as the extension overload, but the side is passed explicitly and no glove is
        /// needed.
        /// </summary>
        private static TransformComponent GetBone(HumanBodyBone leftbone, NewtonComponent newton, bool IsRight)
        {
            return newton?.humanoidComponent?.GetBoneEntity(SIDE(leftbone, IsRight))?.transform;
        }

        /// <summary>
        /// Inverse of LeftHandDrivenBones entries 0–6. Any other bone, including right-side values
        /// and LastBone, throws, so callers must pass left-side bones.
        /// </summary>
        private static byte HumanBodyBoneToSmartglovesAddress(HumanBodyBone humanBodyBone)
        {
            switch (humanBodyBone)
            {
                case HumanBodyBone.LeftThumbIntermediate:
                    return THUMB_FINGER_ID;
                case HumanBodyBone.LeftIndexIntermediate:
                    return INDEX_FINGER_ID;
                case HumanBodyBone.LeftMiddleIntermediate:
                    return MIDDLE_FINGER_ID;
                case HumanBodyBone.LeftRingIntermediate:
                    return RING_FINGER_ID;
                case HumanBodyBone.LeftLittleIntermediate:
                    return LITTLE_FINGER_ID;
                case HumanBodyBone.LeftLowerArm:
                    return ARM_BONE_ID;
                case HumanBodyBone.LeftHand:
                    return HAND_BONE_ID;
                default:
                    throw new Exception($"{humanBodyBone} is not supported by Smartgloves");
            }
        }

        /// <summary>
        /// Resolves the bone to its sensor address, then to that sensor entity's transform.
        /// </summary>
        private static TransformComponent GetSensor(this SmartglovesComponent smartgloves, HumanBodyBone humanBodyBone)
        {
            return GetSensor(smartgloves, HumanBodyBoneToSmartglovesAddress(humanBodyBone));
        }

        /// <summary>
        /// Returns null when the glove or the MCU for this address is missing.
        /// </summary>
        private static TransformComponent GetSensor(this SmartglovesComponent smartgloves, byte addr)
        {
            return smartgloves?.GetMCUComponentForSensorType(addr)?.entity.transform;
        }

        /// <summary>
        /// Rebuilds a sensor's world position from the hand sensor, anchored at a supplied wrist
        /// point. The hand sensor's own offset is rotated by the bone's world rotation, while the
        /// other sensors' local positions are rotated by the hand sensor's world rotation.
        /// </summary>
        private static Vector3 GetSensorWorldPosition(this SmartglovesComponent smartgloves, byte addr, Vector3 ModelWristPosition)
        {
            var handsensor = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            var handworldRotation = handsensor.entityWorldRotation;
            var boneworldRotation = handsensor.GetWorldBoneTransformRotation();
            var handworldPosition = ModelWristPosition + boneworldRotation.MultiplyWithVector(handsensor.positionOffset);

            // The hand sensor is the anchor itself, so no local layout is added.
            if (addr == HAND_BONE_ID) return handworldPosition;

            var thissensor = smartgloves.GetMCUComponentForSensorType(addr);
            var worldPosition = handworldPosition + handworldRotation.MultiplyWithVector(thissensor.entityLocalPosition);

            return worldPosition;
        }

        /// <summary>
        /// Relies on each right-side HumanBodyBone value directly following its left counterpart.
        /// For example, LeftHand + 1 is taken as the right hand.
        /// </summary>
        private static HumanBodyBone SIDE(HumanBodyBone leftbone, bool IsRight)
        {
            if (IsRight) return leftbone + 1;
            return leftbone;
        }

        /// <summary>
        /// Uses the same +1 rule as SIDE but has no null checks, so a missing bone entity throws.
        /// </summary>
        public static TransformComponent GetBoneTransform(HumanoidComponent Humanoid, HumanBodyBone leftsidebone, bool rightHand)
        {
            var bone = leftsidebone + (rightHand ? 1 : 0);
            return Humanoid.GetBoneEntity(bone).transform;
        }

        /// <summary>
        /// Decides the EMF frame orientation of a left and right glove pair from their address-7
        /// sensors. Both gloves must be present, have CoilPro data, be of opposite sides, have an
        /// address-7 sensor and be online; otherwise the method logs an error and changes nothing.
        /// It can toggle the right sensor's spaceRotation and either sensor's spaceflip.
        /// </summary>
        private static void CalibrateSmartglovesEMFPair(this SmartglovesComponent smartgloves, SmartglovesComponent pairedSmartglove)
        {
            if (smartgloves == null || pairedSmartglove == null)
            {
                Logger.GetLogger<NewtonComponent>().Error("Smartgloves are null.");
                return;
            }
            if (!smartgloves.IsCoilProAvailable() || !pairedSmartglove.IsCoilProAvailable())
            {
                Logger.GetLogger<NewtonComponent>().Error("One or both Smartgloves does not have position enabled.");
                return;
            }
            if (smartgloves.IsRight == pairedSmartglove.IsRight)
            {
                Logger.GetLogger<NewtonComponent>().Error("Smartgloves have to be paired left with right.");
                return;
            }

            // Because the sides were checked to differ, these two selections pick the right and
            // the left glove whatever the argument order.
            SmartglovesComponent rightsmartgloves = smartgloves.IsRight ? smartgloves : pairedSmartglove;
            SmartglovesComponent leftsmartgloves = pairedSmartglove.IsRight ? smartgloves : pairedSmartglove;

            // In EXTERNAL reference frame
            leftsmartgloves.TryGetMCUComponentForSensorType(0x07, out var left);
            rightsmartgloves.TryGetMCUComponentForSensorType(0x07, out var right);

            // Both sensors are needed because the orientation tests below compare the two hands.
            if (left == null || right == null)
            {
                var msgleft = left == null ? "not present" : "ok";
                var msgright = right == null ? "not present" : "ok";
                Logger.GetLogger<NewtonComponent>().Error($"[EMFPair Calibration] Left arm sensor: {msgleft}, Right arm sensor: {msgright}");
                return;
            }

            if (left.isOffline || right.isOffline)
            {
                Logger.GetLogger<NewtonComponent>().Error("Smartgloves are missing signal from Coil Pro, no calibration.");
                return;
            }

            // Clearing the forward correction and spaceflip makes GetHandSpaceAxi below read
            // unadjusted EMF data. This also discards any earlier forward calibration, which is
            // why CalibrateEMF_ForwardDirection runs the forward step after this one.
            left.SetRawForwardDirection(Vector3.Zero);
            right.SetRawForwardDirection(Vector3.Zero);

            // Reset axis
            left.spaceflip = false;
            right.spaceflip = false;

            // Both readings go through GetHandPosition, so they use the hand sensors' current
            // offsets.
            leftsmartgloves.GetHandSpaceAxi(out var leftposition, out var leftforward, out var leftinwards);
            rightsmartgloves.GetHandSpaceAxi(out var rightposition, out var rightforward, out var rightinwards);
            // Flatten to horizontal plane.
            leftforward.Y = 0;
            rightforward.Y = 0;
            leftinwards.Y = 0;
            rightinwards.Y = 0;
            rightposition.Y = 0;
            leftposition.Y = 0;
            // Compares the horizontal directions of the two hands from the EMF origin. For left
            // (1,0,0) and right (-1,0,0) the dot is −1, which triggers the toggle below. If either
            // horizontal position is zero, Normalize yields NaN, the comparison is false and
            // nothing is toggled.
            float dot = Vector3.Dot(Vector3.Normalize(rightposition), Vector3.Normalize(leftposition));

            if (dot < 0)
            {
                Logger.GetLogger<NewtonComponent>().Information("[EMF Pair] Rotates Right SmartGlove 180deg.");
                // The right glove's vectors are negated locally, so the following tests see the
                // toggled state without reading the sensors again.
                right.spaceRotation = !right.spaceRotation;
                rightposition = -rightposition;
                rightforward = -rightforward;
                rightinwards = -rightinwards;
            }

            // The spaceRotation toggle above has already been applied. Returning here leaves both
            // spaceflip flags at the false set by the reset above.
            if (left.IsEmfFlipDecided && right.IsEmfFlipDecided) return;

            // Make sure the gloves are forward forward pointing, this should be calibrated perfectly now.
            Vector3 handDirection = rightposition - leftposition;
            // The first flag is true when the left glove's inwards axis points toward the right
            // hand; the second is true when the right glove's inwards axis points toward the left
            // hand.
            bool rightSmartgloveFlippedCorrectly = Vector3.Dot(leftinwards, handDirection) > 0;
            bool leftSmartgloveFlippedCorrectly = Vector3.Dot(rightinwards, -handDirection) > 0;

            bool smartglovesAreFlipped = rightSmartgloveFlippedCorrectly && leftSmartgloveFlippedCorrectly;
            // True when the flattened forwards of the two gloves share a direction.
            bool pointsToEachother = Vector3.Dot(leftforward, rightforward) > 0;

            // If the forwards agree but the inwards are not both correct, both gloves are flipped.
            // If the forwards disagree, each glove is flipped on its own according to its flag. If
            // the forwards agree and both flags are true, nothing changes.
            if (pointsToEachother && !smartglovesAreFlipped)
            {
                Logger.GetLogger<NewtonComponent>().Information("[EMF Pair] Flipping all SmartGloves.");
                left.spaceflip = !left.spaceflip;
                right.spaceflip = !right.spaceflip;
            }
            else if (!pointsToEachother)
            {
                if (!rightSmartgloveFlippedCorrectly)
                {
                    Logger.GetLogger<NewtonComponent>().Information("[EMF Pair] Flipping Left SmartGlove.");
                    left.spaceflip = !left.spaceflip;
                }

                if (!leftSmartgloveFlippedCorrectly)
                {
                    Logger.GetLogger<NewtonComponent>().Information("[EMF Pair] Flipping Right SmartGlove.");
                    right.spaceflip = !right.spaceflip;
                }
            }
        }

        /// <summary>
        /// Places the rig's root so the tracked hand lands at the glove's EMF hand position.
        /// Without CoilPro data it outputs the root's current pose and returns false.
        /// </summary>
        private static bool TryGetPositionAndOrientationFor(
                    NewtonComponent newton,
                    SmartglovesComponent glove,
                    CoilProComponent emf,
                    out Vector3 position,
                    out Quaternion rotation,
                    HumanBodyBone rootbone = HumanBodyBone.Hips)
        {
            var humanoid = newton.humanoidComponent;
            var root = humanoid.GetBoneEntity(rootbone).transform;
            var hand = humanoid.GetBoneEntity(glove.IsRight ? HumanBodyBone.RightHand : HumanBodyBone.LeftHand).transform;
            var lowerarm = humanoid.GetBoneEntity(glove.IsRight ? HumanBodyBone.RightLowerArm : HumanBodyBone.LeftLowerArm).transform;

            if (!glove.IsCoilProAvailable())
            {
                position = root.position;
                rotation = root.rotation;
                return false;
            }

            // 1. Set arm position and rotation in Newton world space
            Vector3 nwPos = root.position;
            Quaternion nwRot = root.rotation;

            // 2. Apply whole hand IMU Sensor position and rototation to the hand using arm information.

            // 2.1 Get hands position from smartgloves, hand entity is not at wrist.
            GetHandPosition(glove, out Vector3 mpHand, out Quaternion mrHand, out Vector3 _);

            // Sensor address 7 carries the room-space EMF pose.
            var armsensor = glove.GetMCUComponentForSensorType(0x07);

            // 2.2 Get sensor Rotation and Position in local space
            GetEMFPositionAndRotation(armsensor, out Vector3 emfPosition, out Quaternion emrRotation);

            // The hand position and the arm sensor's rotation are both moved from glove space into
            // the CoilProComponent's frame before they are combined.
            mpHand = emf.TransformPosition(mpHand);
            var armRotation = emf.TransformRotation(emrRotation);

            // 2.4 Calculate rotation relative to newton space.
            Quaternion worldRotation = AzimuthRotation.WorldRotation(lowerarm.rotation, armRotation);
            // The world rotation is passed through AzimuthRotation.Project about world up before
            // it is applied.
            worldRotation = AzimuthRotation.Project(worldRotation, Vector3.UnitY);

            // 2.5 Calculate hand position.
            var diff = nwPos - hand.position;

            // 3. Apply Transformation to Newton Hips and Arm.
            rotation = worldRotation * nwRot;
            // Keeps the root's current offset from the hand. That offset is rotated by
            // worldRotation and added to the tracked hand, and the same rotation is applied to the
            // root's orientation.
            position = mpHand + worldRotation.MultiplyWithVector(diff);
            return true;
        }

        /// <summary>
        /// Estimates a floor point and heading from the hips and each glove's hand-space axes. The
        /// outputs have Y = 0, and without a hips transform the origin and +Z are returned.
        /// </summary>
        public static void GetGroundPositionForNewton(NewtonComponent newton, SmartglovesComponent[] gloves, CoilProComponent emf, out Vector3 groundPosition, out Vector3 groundDirection)
        {
            int k = 1;
            var humanoid = newton.humanoidComponent;
            var hips = humanoid.hip.entity?.transform;
            if (hips != null)
            {
                Vector3 avgPosition = hips.position;
                Vector3 avgForward = hips.forward;
                for (int i = 0; i < gloves.Length; i++)
                {
                    // k starts at 1, so the weights are 1/2, 1/3 and so on, which keeps an
                    // equal-weight mean of the hips and the gloves. With hips x = 0 and gloves x =
                    // 3 and 6: lerp(0, 3, 1/2) = 1.5, then lerp(1.5, 6, 1/3) = 3, the mean of all
                    // three.
                    var lerpPower = 1f / (++k);
                    gloves[i].GetHandSpaceAxi(out var handPosition, out var handForward, out var _, emf);
                    avgPosition = Vector3.Lerp(avgPosition, handPosition, lerpPower);
                    avgForward = Vector3.Lerp(avgForward, handForward, lerpPower);
                }

                avgForward.Y = 0;
                // A heading that flattens to zero length falls back to +Z.
                if (!avgForward.NormalizeSafe()) avgForward = Vector3.UnitZ;

                groundPosition = new Vector3(avgPosition.X, 0, avgPosition.Z);
                groundDirection = new Vector3(avgForward.X, 0, avgForward.Z);
            }
            else
            {
                groundPosition = Vector3.Zero;
                groundDirection = Vector3.UnitZ;
            }
        }

        /// <summary>
        /// Rotates the hand IMU's forward correction so its yaw agrees with the hand orientation
        /// derived from the EMF sensor. Only the Y (yaw) component of the stored forward direction
        /// changes. With smooth set, the change is blended by HANDSYNC_IMU_TO_COIL_SMOOTH.
        /// </summary>
        public static void AlignImuHandToCoilHand(this SmartglovesComponent smartglove, CoilProComponent coilPro = null, bool smooth = false)
        {
            var rawHand = smartglove.GetMCUComponentForSensorType(HAND_BONE_ID);
            GetHandPosition(smartglove, out Vector3 _, out Quaternion rotationOfMagneticHandFrame, out Vector3 _);

            // Use Hand Frame - Current
            Quaternion rawHandRotation = rawHand.entityRotation * rawHand.boneRotatioOffset;
            var emfTransformedRotation = coilPro?.TransformRotation(rotationOfMagneticHandFrame) ?? rotationOfMagneticHandFrame;
            Vector3 startingForward = Vector3.UnitX;
            // The hand's X axis is taken back out of the raw IMU frame and then pushed through the
            // EMF-derived rotation, giving where the IMU's X axis should point in EMF terms.
            Vector3 imuForward = emfTransformedRotation.MultiplyWithVector(Quaternion.Inverse(rawHandRotation).MultiplyWithVector(startingForward));
            imuForward.Y = 0;
            imuForward = Vector3.Normalize(imuForward);
            Vector3 currentKnownForward = rawHand.GetRawForwardDirection();
            // Yaw between that axis and +X, measured about world up.
            var angle = NumericsExtension.SignedAngle(imuForward, startingForward, Vector3.UnitY);
            // Mathf.NearestAngle picks the value equivalent to angle relative to the current yaw,
            // so the stored yaw does not jump across a wrap-around.
            currentKnownForward.Y = Mathf.NearestAngle(currentKnownForward.Y, angle);

            if (smooth) rawHand.SetSmoothForwardDirection(currentKnownForward, HANDSYNC_IMU_TO_COIL_SMOOTH);
            else rawHand.SetRawForwardDirection(currentKnownForward);
        }

        /// <summary>
        /// Applies one yaw correction to both gloves' address-7 sensors, measured from the left
        /// glove only. The correction is 180° when the left glove's flattened forward opposes
        /// desiredForward, plus 180° when the CoilProComponent reports upside-down. X is cleared
        /// and Z is set to the upside-down roll.
        /// </summary>
        private static void CalibrateCoilProGlovesForward(
            SmartglovesComponent leftglove,
            SmartglovesComponent rightglove, Vector3 desiredForward, CoilProComponent coilpro
        )
        {
            leftglove.GetHandSpaceAxi(out var _, out var currentForward, out var _);
            currentForward.Y = 0;

            // Only the sign of the dot matters, so currentForward need not be normalized.
            float rotate = Vector3.Dot(currentForward, desiredForward) > 0 ? 0f : 180f;
            float coilFlip = coilpro.IsUpsideDown() ? 180 : 0;

            if (leftglove.TryGetMCUComponentForSensorType(0x07, out var leftArmSensor))
            {
                var rotated = leftArmSensor.GetRawForwardDirection();
                // For example, an upside-down CoilProComponent with an opposing forward adds 180 +
                // 180 = 360 to Y and sets Z to 180. With neither condition, Y is unchanged and Z
                // becomes 0.
                rotated.Y += rotate + coilFlip;
                rotated.X = 0;
                rotated.Z = coilFlip;
                leftArmSensor.SetRawForwardDirection(rotated);
            }

            // 7 is the same address as 0x07 above.
            if (rightglove.TryGetMCUComponentForSensorType(7, out var rightArmSensor))
            {
                var rotated = rightArmSensor.GetRawForwardDirection();
                rotated.Y += rotate + coilFlip;
                rotated.X = 0;
                rotated.Z = coilFlip;
                rightArmSensor.SetRawForwardDirection(rotated);
            }
        }

        /// <summary>
        /// Runs only when both gloves have CoilPro data. The pair step must come first because it
        /// zeroes the raw forward direction that the forward step then builds on.
        /// </summary>
        public static void CalibrateEMF_ForwardDirection(SmartglovesComponent leftsmartglove, SmartglovesComponent rightsmartglove,
            Vector3 forwardDirection, CoilProComponent coilpro)
        {
            // assumes that sensors are registered for both hands.
            if (leftsmartglove.IsCoilProAvailable() && rightsmartglove.IsCoilProAvailable())
            {
                CalibrateSmartglovesEMFPair(leftsmartglove, rightsmartglove);
                CalibrateCoilProGlovesForward(
                    leftsmartglove,
                    rightsmartglove,
                    forwardDirection,
                    coilpro
                );
            }
        }

        /// <summary>
        /// IMU-only forward calibration for one glove. It measures the current hand-space forward
        /// with a zero correction and stores its yaw from +Z. A null glove logs a warning.
        /// </summary>
        public static void CalibrateForwardDirection(this SmartglovesComponent smartgloves)
        {
            if (smartgloves == null)
            {
                Logger.GetLogger<NewtonComponent>().Warning("CalibrateForwardDirection failed : Smartgloves is null");
                return;
            }

            // Address 0x06 is the HAND_BONE_ID value. Nothing happens if that sensor is missing.
            if (smartgloves.TryGetMCUComponentForSensorType(0x06, out var arm))
            {
                arm.SetRawForwardDirection(Vector3.Zero);
                // The correction was zeroed on the line above, so this forward is measured without
                // any earlier forward calibration.
                smartgloves.GetHandSpaceAxi(out _, out var forward, out _); // Get current Hand Datafusion Space with 0 offset

                forward.Y = 0;
                // For example, a flattened forward of (1,0,0) gives 90 when SignedAngle signs by
                // the cross product against the axis, and that value becomes the stored yaw.
                var dotDegree = NumericsExtension.SignedAngle(Vector3.UnitZ, Vector3.Normalize(forward), Vector3.UnitY);

                var knownFwdEuler = arm.GetRawForwardDirection();
                knownFwdEuler.Y = dotDegree;
                arm.SetRawForwardDirection(knownFwdEuler);
                return;
            }
        }

        // Hand Space dependant on Calibration
        public static void GetHandSpaceAxi(this SmartglovesComponent smartgloves, out Vector3 position, out Vector3 forward, out Vector3 inwards, CoilProComponent emf = null)
        {
            // With CoilPro data, position and rotation come from GetHandPosition. Otherwise
            // position is zero and rotation is the hand sensor's calibrated rotation, or identity
            // if there is no hand sensor. The outputs are not flattened; callers clear Y
            // themselves.
            Quaternion localRotation;
            if (smartgloves.IsCoilProAvailable())
            {
                GetHandPosition(smartgloves, out position, out localRotation, out _);
            }
            else
            {
                position = Vector3.Zero;
                smartgloves.TryGetMCUComponentForSensorType(HAND_BONE_ID, out var hand);
                localRotation = hand == null ? Quaternion.Identity : hand.entityCalibratedRotation;
            }
            // Up is local +Z, right is local X flipped by the glove's sign, and forward is local
            // -Y.
            var localUV = localRotation.MultiplyWithVector(Vector3.UnitZ);
            var localRight = localRotation.MultiplyWithVector(Vector3.UnitX * smartgloves.sign);
            var localFwd = localRotation.MultiplyWithVector(-Vector3.UnitY);

            // An axis counts as usable while less than about 44° of it points up or down (|Y| <
            // 0.7 on a unit vector). A steeper forward or up axis is replaced by the right axis,
            // negated when it tilts upward, so each output keeps a horizontal component.
            if (Mathf.Abs(localFwd.Y) < 0.7f)
                forward = localFwd;
            else
            {
                if (localFwd.Y > 0) forward = -localRight;
                else forward = localRight;
            }

            if (Mathf.Abs(localUV.Y) < 0.7f)
                inwards = localUV;
            else
            {
                if (localUV.Y > 0) inwards = -localRight;
                else inwards = localRight;
            }

            // With a CoilProComponent, position and both direction vectors are moved into its
            // frame.
            if (emf != null)
            {
                position = emf.TransformPosition(position);
                forward = emf.TransformVector(forward);
                inwards = emf.TransformVector(inwards);
            }
        }

        public static Vector3 EstimateHandSpaceForward(SmartglovesComponent Left, SmartglovesComponent Right)
        {
            if (Left == null || Right == null) return Vector3.UnitY; // No glove persent ( new avatar, need to calibrate avatar first )

            // If smartuit tracking does not provide elbow position.
            if (Left.TryGetArmSensorInWorld(out var l) && l.position == Vector3.Zero)
            {
                // A zero arm-sensor position on either glove is treated as missing elbow data, and
                // Vector3.UnitY is returned as the no-estimate value. A failed
                // TryGetArmSensorInWorld does not stop the method.
                return Vector3.UnitY;
            }
            if (Right.TryGetArmSensorInWorld(out var r) && r.position == Vector3.Zero)
            {
                return Vector3.UnitY;
            }

            // Hand and elbow positions come from GetHandPosition, so both rest on the EMF readings
            // and the stored offsets.
            GetHandPosition(Left, out var pl, out var _, out var el);
            GetHandPosition(Right, out var pr, out var _, out var er);

            var elbowDifference = er - el;
            var handDifference = pr - pl;

            // The side-to-side vector is turned a quarter turn to become a forward direction; the
            // sign depends on the CoilPro calibration flip.
            float coilFlip = Left.IsCoilProCalibrationFlipped() ? 90 : -90;

            // Calibration Error, CoilPro Reference Frame always orthogonal to player. Thus, we expect the forwards to be orthogonal on thier own axis.
            Quaternion quarterTurn = NumericsExtension.Euler(0f, coilFlip, 0f);
            // For example, a flattened left-to-right difference of (1,0,0) turned by ±90° about Y
            // becomes a vector along ±Z.
            Vector3 handForward = quarterTurn.MultiplyWithVector(new Vector3(handDifference.X, 0f, handDifference.Z));
            Vector3 elbowForward = quarterTurn.MultiplyWithVector(new Vector3(elbowDifference.X, 0f, elbowDifference.Z));

            // Hand and elbow estimates get equal weight. If they cancel to zero length,
            // Vector3.Normalize yields NaN components.
            return Vector3.Normalize(elbowForward + handForward);
        }

        /// <summary>
        /// Restores every sensor's position offset from the default table, mirrored by side;
        /// address 7 gets zero. Only the hand sensor's rotation offset is reset; the other sensors
        /// keep their calibrationOffset.
        /// </summary>
        public static void ResetDefaultCalibrationValues(this SmartglovesComponent smartgloves)
        {
            foreach (var mcu in smartgloves.GetAllMCUComponents())
            {
                mcu.positionOffset = GetDefaultPositionOffset(mcu.byteAddr, smartgloves.IsRight);
                if (mcu.byteAddr == HAND_BONE_ID)
                {
                    mcu.calibrationOffset = GetDefaultHubRotationOffset(smartgloves.IsRight);
                }
            }
        }

        /// <summary>
        /// Straight-hand calibration. The steps run in order: refresh sensor transforms, pose the
        /// rig hand to the glove's HandWidth, align the glove to the rig, then derive rotation
        /// offsets. Optionally the arm sensor's offset to the body is recalibrated as well.
        /// </summary>
        public static void CalibrateStraightHand(this SmartglovesComponent smartgloves, NewtonComponent newton, bool ReCalibrateSmartsuitArmSensor)
        {
            var lowerArmBone = GetBone(smartgloves, LeftHandDrivenBones[ARM_BONE_ID], newton);
            // Read before any of the following steps rotate rig bones or move the glove.
            var armbonerotation = lowerArmBone.rotation;

            smartgloves.SyncSensorTransforms();

            // Align Fingers and calibrate finger sensors
            PoseFingersInHand(newton, smartgloves.IsRight, smartgloves.HandWidth);
            // Needs the freshly posed hand, because alignment targets the rig's default on-bone
            // sensor positions.
            AlignUncalibrateSensorsAndNewtonhand(smartgloves, newton);
            CalculateSmartglovesSelectRotationOffsets(newton, smartgloves);
            // Recablibate smartsuit
            if (ReCalibrateSmartsuitArmSensor)
            {
                CalculateSmartGlovesOffsetToBody(newton, smartgloves, armbonerotation);
            }
        }

        /// <summary>
        /// Aligns the hand and arm sensors horizontally to the lower arm through
        /// SmartglovesConstraint, then stores the rotation from the arm sensor's resulting world
        /// rotation to the captured arm-bone rotation as the arm sensor's Euler calibrationOffset.
        /// </summary>
        private static void CalculateSmartGlovesOffsetToBody(NewtonComponent newton, SmartglovesComponent smartgloves, Quaternion armbonerotation)
        {
            var handsensor = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            var lowerarm = GetBone(smartgloves, LeftHandDrivenBones[ARM_BONE_ID], newton);
            var armsensor = smartgloves.GetMCUComponentForSensorType(ARM_BONE_ID);

            SmartglovesConstraint.SetForwardHorizontallyAlign(handsensor, armsensor, lowerarm, 1f);

            var wristSensorRotation = handsensor.entityWorldRotation;
            // The arm sensor's world rotation is rebuilt from the hand sensor's world rotation and
            // the arm sensor's local rotation, so it reflects the constraint just applied.
            var armSensorRotation = wristSensorRotation * armsensor.entityLocalRotation;

            var wholehandSensorRotation = armbonerotation;
            var wholehandSensorRotationWithoutOffset = armSensorRotation;
            // inverse(sensor) × bone is the rotation that takes the sensor's frame to the bone's
            // frame.
            var bonerotationoffset = Quaternion.Inverse(wholehandSensorRotationWithoutOffset) * wholehandSensorRotation;
            armsensor.calibrationOffset = NumericsExtension.ToEuler(-bonerotationoffset);
        }

        /// <summary>
        /// Width comes from the averaged right axes of the index, middle and ring sensors
        /// (addresses 1–3). Length runs from the arm sensor to the middle sensor and is not
        /// normalized. Palm is their normalized cross product.
        /// </summary>
        private static void HandAxes(this SmartglovesComponent smartgloves, out Vector3 WidthAxis, out Vector3 LengthAxis, out Vector3 PalmAxis)
        {
            Vector3 sumWithAccel = Vector3.Zero;
            for (byte idx = 1; idx < 4; idx++)
            {
                var sensor = smartgloves.GetMCUComponentForSensorType(idx);
                sumWithAccel += sensor.entity.transform.right;
            }
            WidthAxis = Vector3.Normalize(sumWithAccel);
            // The length axis keeps its magnitude, the arm-to-middle-sensor distance; only the
            // normalized palm axis depends on it.
            LengthAxis = GetSensor(smartgloves, HumanBodyBone.LeftMiddleIntermediate).position - GetSensor(smartgloves, HumanBodyBone.LeftLowerArm).position;
            PalmAxis = Vector3.Normalize(Vector3.Cross(LengthAxis, WidthAxis));
        }

        /// <summary>
        /// Measures hand width as the distance between the index and little sensors along the
        /// hand's width axis. Offsets along length or palm are ignored.
        /// </summary>
        public static float DetermineHandWidth(this SmartglovesComponent smartgloves, bool debug = false)
        {
            Vector3 WidthAxis, _, _2;
            HandAxes(smartgloves, out WidthAxis, out _, out _2);


            var indexSensor = GetSensor(smartgloves, INDEX_FINGER_ID);
            var littleSensor = GetSensor(smartgloves, LITTLE_FINGER_ID);

            // For example, sensors 0.09 apart whose offset lies 0.08 along the width axis give
            // 0.08. The debug ray is drawn from the little sensor along that projected offset.
            var pIdx2Lil = indexSensor.position - littleSensor.position;
            var pidx2lil = pIdx2Lil.Project(WidthAxis);
            if (debug)
            {
                EntitiesGizmo.DrawRay("_", littleSensor.position, pidx2lil, new Vector4(0, 1, 1, 1));
            }
            return pidx2lil.Length();
        }

        /// <summary>
        /// Alignment runs twice because conforming the hand changes bone rotations, which moves the
        /// on-bone target positions used by the first alignment.
        /// </summary>
        private static void AlignUncalibrateSensorsAndNewtonhand(SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            AlignUncalibratedSensorsToNewton(smartgloves, newton);
            ConformNewtonhandToGlovesSensors(smartgloves, newton);
            AlignUncalibratedSensorsToNewton(smartgloves, newton);
        }

        /// <summary>
        /// Rotates and moves the glove root entity so its sensors best match the rig's default
        /// on-bone positions, using a frame built from four sensors on each side.
        /// </summary>
        private static void AlignUncalibratedSensorsToNewton(SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            Vector3[] newtonKnucklePositions = new Vector3[4];
            Vector3[] bulbKnuckleLocalPosToHand = new Vector3[4];
            // Addresses 2, 5, 1 and 4 are middle, arm, index and little.
            byte[] ids = new byte[] { 2, 5, 1, 4 };

            // Note: Only three are needed for valid calibration, but all are assigned to one space to get best match
            for (int i = 0; i < 4; i++)
            {
                newtonKnucklePositions[i] = GetSensorPositionOnBone(smartgloves, ids[i], newton, false);
                bulbKnuckleLocalPosToHand[i] = GetSensor(smartgloves, ids[i]).position;
            }

            // On each side a frame is built from the middle-to-arm vector as forward and the
            // little-to-index vector as up.
            var space1Rot = QuaternionExtensions.LookRotation(newtonKnucklePositions[1] - newtonKnucklePositions[0], newtonKnucklePositions[2] - newtonKnucklePositions[3]);
            var space2Rot = QuaternionExtensions.LookRotation(bulbKnuckleLocalPosToHand[1] - bulbKnuckleLocalPosToHand[0], bulbKnuckleLocalPosToHand[2] - bulbKnuckleLocalPosToHand[3]);

            // Maps the sensor frame onto the rig frame.
            var offsetRot = space1Rot * Quaternion.Inverse(space2Rot);

            // The correction is applied on top of the glove's current world rotation.
            smartgloves.entity.transform.rotation = offsetRot * smartgloves.entity.transform.rotation;
            var n2hand = GetSensor(smartgloves, MIDDLE_FINGER_ID).position - GetSensorPositionOnBone(smartgloves, MIDDLE_FINGER_ID, newton, false);
            // Translation happens after rotation, so the middle sensor's post-rotation position is
            // moved onto its on-bone target.
            smartgloves.entity.transform.position -= n2hand;
        }


        /// <summary>
        /// Variant that builds the sensor frame from sensor local positions, sets the glove root
        /// rotation outright and places the hand sensor entity at its default on-bone hand
        /// position.
        /// </summary>
        public static void AlignUncalibratedSensorsToNewton_v2(SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            Vector3[] newtonKnucklePositions = new Vector3[4];
            Vector3[] bulbKnuckleLocalPosToHand = new Vector3[4];
            byte[] ids = new byte[] { 2, 5, 1, 4 };

            // Note: Only three are needed for valid calibration, but all are assigned to one space to get best match
            for (int i = 0; i < 4; i++)
            {
                newtonKnucklePositions[i] = GetSensorPositionOnBone(smartgloves, ids[i], newton, false);
                bulbKnuckleLocalPosToHand[i] = smartgloves.GetMCUComponentForSensorType(ids[i]).entityLocalPosition;
            }

            var space1Rot = QuaternionExtensions.LookRotation(newtonKnucklePositions[1] - newtonKnucklePositions[0], newtonKnucklePositions[2] - newtonKnucklePositions[3]);
            var space2Rot = QuaternionExtensions.LookRotation(bulbKnuckleLocalPosToHand[1] - bulbKnuckleLocalPosToHand[0], bulbKnuckleLocalPosToHand[2] - bulbKnuckleLocalPosToHand[3]);


            var offsetRot = space1Rot * Quaternion.Inverse(space2Rot);

            // The result replaces the root rotation rather than being applied on top of it.
            smartgloves.entity.transform.rotation = offsetRot;

            // HAND_BONE_ID indexes LeftHandDrivenBones to the hand bone, and calibrated = false
            // uses the default table.
            var n2hand = GetSensorPositionOnBone(smartgloves, HAND_BONE_ID, newton, false);
            smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).entity.transform.position = n2hand;
        }

        //https://forums.unity.com/threads/manipulating-ik-elbow-without-affecting-wrist-and-hand-rotations.532727/
        /// <param name="shoulder">Shoulder Position</param>
        /// <param name="elbow">Elbow Position</param>
        /// <param name="wrist">Wrist Position</param>
        /// <param name="target">Target Position</param>
        public static Vector3 KinematicPull(Vector3 shoulder, Vector3 elbow, Vector3 wrist, Vector3 target)
        {
            // Find the relative directions
            var boneOne = elbow - shoulder;
            // Relative directions from the shoulder and elbow. goalDir is the straight line from
            // the shoulder to the target.
            var boneTwo = wrist - elbow;
            var goalDir = target - shoulder;

            // Find the original bone lengths and the triangle length
            var boneOneLen = boneOne.Magnitude();
            // The three lengths form a triangle whose angles come from
            // KinematicStatic.TrianglesFromLengths; angles.Z is the angle used to tilt away from
            // goalDir.
            var boneTwoLen = boneTwo.Magnitude();
            var fullLen = goalDir.Magnitude();

            // Get the angles
            var angles = KinematicStatic.TrianglesFromLengths(fullLen, boneOneLen, boneTwoLen);

            // Apply the shoulder angle
            boneTwo = ((QuaternionExtensions.LookRotation(goalDir, boneOne) *
                                  NumericsExtension.AngleAxis(-angles.Z, Vector3.UnitX))
                                  .MultiplyWithVector(new Vector3(0.0f, 0.0f, boneOneLen)));

            // The result lies boneOneLen from the shoulder, in the frame that looks along goalDir
            // with boneOne as up, tilted by −angles.Z about that frame's X axis.
            var rotatedWrist = shoulder + boneTwo;

            return rotatedWrist;
        }

        /// <summary>
        /// Compares the rig's on-bone middle-finger-to-arm line (orange) with the same line rebuilt
        /// from sensor data at the rig's wrist (red), and draws gizmo lines for where the hand
        /// sensor offset would move. It only draws; no offset is written.
        /// </summary>
        public static void AlignGlovesToPosedHand(SmartglovesComponent smartgloves, NewtonComponent newton)
        {

            // To align sensor we consider:
            // - all sensors are correct. wrist smartgloves position relative to elbow is known.
            // - Calibrate such that local sensor will be aligned to a bone position with an offset

            var handsensor = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            var handBone = GetBone(HumanBodyBone.LeftHand, newton, smartgloves.IsRight);

            Vector3 wrist = handBone.position;

            var fingerPositionOnBone = GetSensorPositionOnBone(smartgloves, MIDDLE_FINGER_ID, newton);
            var elbowPositionontBone = GetSensorPositionOnBone(smartgloves, ARM_BONE_ID, newton);

            // Sensor positions are rebuilt from sensor data, anchored at the rig's wrist, through
            // GetSensorWorldPosition.
            var fingerWorldPosition = GetSensorWorldPosition(smartgloves, MIDDLE_FINGER_ID, wrist);
            var elbowWorldPosition = GetSensorWorldPosition(smartgloves, ARM_BONE_ID, wrist);

            EntitiesGizmo.DrawLine("", fingerPositionOnBone, elbowPositionontBone, EntityTypes.Color.Color.orange);
            EntitiesGizmo.DrawLine("", fingerWorldPosition, elbowWorldPosition, EntityTypes.Color.Color.red);


            // Rotation that turns the on-bone line direction into the tracked line direction.
            var desired = elbowPositionontBone - fingerPositionOnBone;
            var current = elbowWorldPosition - fingerWorldPosition;
            var diffQuat = Vector3Extensions.FromToRotation(desired, current);

            // Real initial offset
            var start = handBone.TransformPoint(handsensor.positionOffset);
            // The current hand sensor point is rotated about the tracked middle-finger sensor by
            // that rotation.
            var delta = start - fingerWorldPosition;
            var trackedElbow = fingerWorldPosition + diffQuat.MultiplyWithVector(delta);

            // Brings the rotated point back into the hand bone's local space, the space
            // positionOffset is stored in.
            var reverse = handBone.InverseTransformPoint(trackedElbow);

            var existing = handsensor.positionOffset;
            EntitiesGizmo.DrawLine("wror", handBone.TransformPoint(existing), handBone.TransformPoint(reverse), EntityTypes.Color.Color.red);

            EntitiesGizmo.DrawLine("wwror", start, trackedElbow, EntityTypes.Color.Color.orange);
        }

        /// <summary>
        /// Rotates the rig hand to match the sensor-derived hand axes, aims the index to little
        /// proximal bones along the hand's earlier -Y, then swings the thumb proximal bone so its
        /// default sensor spot points at the thumb sensor.
        /// </summary>
        private static void ConformNewtonhandToGlovesSensors(SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            // Returns null if the rig lacks a hand bone, and the next line then throws.
            var handBone = GetBone(smartgloves, HumanBodyBone.LeftHand, newton);

            // calculate hand by fingers
            var gravityAxis = (handBone.rotation).MultiplyWithVector(-Vector3.UnitY);
            HandAxes(smartgloves, out Vector3 widthAxis, out _, out Vector3 palmAxis);
            // Builds a target rotation looking along the palm axis, with cross(palm, width) as up.
            var handBoneConstructedLookRotation = QuaternionExtensions.LookRotation(palmAxis, Vector3.Cross(palmAxis, widthAxis));
            var offset = handBoneConstructedLookRotation * Quaternion.Inverse(handBone.rotation);
            handBone.rotation = offset * handBone.rotation;

            // Finger aiming uses gravityAxis, which was read before the hand bone was rotated, so
            // fingers follow the wrist's original -Y and not the new hand rotation.
            for (int i = 1; i < 5; i++)
            {
                var bone = GetBone(smartgloves, LeftHandRootBones[i], newton);
                bone.rotation = AimFinger(gravityAxis, bone.right);
            }

            var thumbBalljointHandPosition = GetSensor(smartgloves, LeftHandDrivenBones[THUMB_FINGER_ID]);
            var thumbBalljoitntWristPosition = GetBone(smartgloves, LeftHandRootBones[THUMB_FINGER_ID], newton);
            // The rotation that moves the default on-bone thumb sensor direction onto the actual
            // thumb sensor direction, both measured from the thumb proximal bone, is applied on
            // top of that bone's current rotation.
            var thumboffset = Vector3Extensions.FromToRotation(GetSensorPositionOnBone(smartgloves, THUMB_FINGER_ID, newton, false) - thumbBalljoitntWristPosition.position,
                                                               thumbBalljointHandPosition.position - thumbBalljoitntWristPosition.position);
            thumbBalljoitntWristPosition.rotation = thumboffset * thumbBalljoitntWristPosition.rotation;
            // calc hands first, then bones;
        }

        /// <summary>
        /// Turns the Euler calibrationOffset of the sensor that drives the given left-side bone
        /// into a quaternion. Bones outside the driven set throw through
        /// HumanBodyBoneToSmartglovesAddress.
        /// </summary>
        private static Quaternion SensorRotationOffset(this SmartglovesComponent smartgloves, HumanBodyBone leftbone)
        {
            var sensoraddress = HumanBodyBoneToSmartglovesAddress(leftbone);
            var fingersensor = smartgloves.GetMCUComponentForSensorType(sensoraddress);
            return NumericsExtension.Euler(fingersensor.calibrationOffset);
        }

        /// <summary>
        /// Translates the glove root by the gap between the hand sensor's calibrated on-bone
        /// position and the hand sensor's current position, so the hand sensor lands on the rig
        /// without any rotation change.
        /// </summary>
        public static void AlignCalibratedToNewton(this SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            var handSensorPosition = GetSensorPositionOnBone(smartgloves, HAND_BONE_ID, newton);
            var newtonHandPosition = GetSensor(smartgloves, HumanBodyBone.LeftHand).position;

            smartgloves.entity.transform.position += handSensorPosition - newtonHandPosition;
        }

        /// <summary>
        /// Builds a rotation whose up axis is −direction, so local -Y (FINGERFORWARD) points along
        /// direction. Forward is perpendicular to both direction and rollhandle, which fixes the
        /// roll. The result is undefined when the two inputs are parallel.
        /// </summary>
        public static Quaternion AimFinger(Vector3 direction, Vector3 rollhandle)
        {
            //https://answers.unity.com/questions/599946/changing-direction-in-child-object-but-not-in-anot.html
            var cross = Vector3.Cross(direction, rollhandle);
            return QuaternionExtensions.LookRotation(cross, -direction);
        }

        /// <summary>
        /// Angle of a sensor's local -Y after removing its X component, measured from +Z about +X
        /// and shifted by −90. An identity rotation gives 90 − 90 = 0 when SignedAngle signs by the
        /// cross product against the axis.
        /// </summary>
        public static float angleOf(Quaternion sensorlocalrotation)
        {
            var forward = sensorlocalrotation.MultiplyWithVector(-Vector3.UnitY);
            forward.X = 0;
            var local_x = Vector3.UnitZ;
            var angle = NumericsExtension.SignedAngle(local_x, forward, Vector3.UnitX) - 90;
            return angle;
        }

        /// <summary>
        /// Draws an arm-sensor-sized box at an arbitrary matrix using the arm box offset.
        /// </summary>
        internal static void DrawArmSensor(Matrix4x4 matrix, EntityTypes.Color.Color color)
        {
            EntityGizmoShapes.DrawWireBox("armBox", matrix, s_armSensorOffset, s_armSensorSize, color);
        }

        /// <summary>
        /// Box extents for the gizmo shapes, one per sensor kind: arm, finger and hand.
        /// </summary>
        private static readonly Vector3 s_armSensorSize = new(0.01432f, 0.02452f, 0.00775f);

        private static Vector3 s_fingerSensorSize = new(0.0124f, 0.0194f, 0.0060f);
        private static Vector3 s_handSensorSize = new(0.07198f, 0.03896f, 0.015f);


        /// <summary>
        /// Local centre offsets for those boxes, applied inside the sensor matrix.
        /// </summary>
        private static Vector3 s_armSensorOffset = new(0.0f, -0.0042f, 0.000845f);
        private static Vector3 s_fingerSensorOffset = new(0.0f, 0.004f, 0.000666f);
        private static Vector3 s_handSensorOffset = new(0.0f, 0.0f, -0.002f);

        /// <summary>
        /// Draws where each sensor at addresses 0–6 should be according to its stored offsets on
        /// the rig bones: the position from positionOffset, and the rotation from the bone rotation
        /// times the inverse of calibrationOffset.
        /// </summary>
        public static void DrawSensors(this NewtonComponent newton, SmartglovesComponent smartgloves)
        {
            for (int i = 0; i < 7; i++)
            {
                var bone = GetBone(smartgloves, LeftHandDrivenBones[i], newton);
                var mcu = smartgloves.GetMCUComponentForSensorType((byte)i);
                var position = bone.TransformPoint(mcu.positionOffset);
                // Inverting calibrationOffset undoes the sensor-to-bone offset, turning the bone
                // rotation back into the expected sensor rotation.
                var rotation = bone.rotation * Quaternion.Inverse(NumericsExtension.Euler(mcu.calibrationOffset));
                var matrix = NumericsExtension.ComposeMatrix(position, rotation);

                switch (i)
                {
                    case ARM_BONE_ID:
                        EntityGizmoShapes.DrawWireBox("armBox", matrix, s_armSensorOffset, s_armSensorSize, new Vector4(0, 1, 0.1f, 0.6f));
                        break;
                    case HAND_BONE_ID:
                        EntityGizmoShapes.DrawWireBox("handBox", matrix, s_handSensorOffset, s_handSensorSize, new Vector4(0, 1, 0.1f, 0.6f));
                        break;
                    default:
                        EntityGizmoShapes.DrawWireBox("fingerBox", matrix, s_fingerSensorOffset, s_fingerSensorSize, new Vector4(0, 1, 0.1f, 0.6f));
                        break;
                }
            }
        }

        /// <summary>
        /// 180° yaw used by GetEMFPositionAndRotation when spaceflip is set.
        /// </summary>
        private static readonly Quaternion s_oneEighty = NumericsExtension.Euler(0, 180, 0);

        /// <summary>
        /// Draws every sensor from the glove's own data, anchored at a supplied wrist point. Each
        /// sensor also gets a line to the origin its offsets imply.
        /// </summary>
        public static void DrawSensors(this SmartglovesComponent smartgloves, Vector3 ModelWristPosition, NewtonComponent newton = null)
        {
            var handsensor = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            var wristSensorRotation = handsensor.entityWorldRotation;
            var wristWorldRotation = handsensor.GetWorldBoneTransformRotation();
            var handOffset = handsensor.positionOffset;
            // With a rig, the hand offset is scaled by the left hand's X lossy scale, for both
            // gloves.
            if (newton != null) handOffset *= newton.humanoidComponent.lefthand.entity.transform.lossyScale.X;

            var handWorldPosition = ModelWristPosition + wristWorldRotation.MultiplyWithVector(handOffset);

            // foreach all smartglove bones
            foreach (var mcu in smartgloves.GetAllMCUComponents())
            {
                // Each local position is laid out in the hand sensor's frame starting at the hand
                // sensor point.
                var worldPosition = handWorldPosition + wristSensorRotation.MultiplyWithVector(mcu.entityLocalPosition);

                Quaternion worldRotation = wristSensorRotation;
                if (mcu.byteAddr != HAND_BONE_ID)
                    worldRotation *= mcu.entityLocalRotation;

                // Address 7 ignores the hand anchor and is drawn from its local pose turned 90°
                // about X. It gets no box below but still gets the offset line.
                if (mcu.byteAddr == 7)
                {
                    var flip = NumericsExtension.Euler(90, 0, 0);
                    worldPosition = flip.MultiplyWithVector(mcu.entityLocalPosition);
                    worldRotation =  flip * Quaternion.Normalize(mcu.entityLocalRotation);
                }

                // since we have the same space there is no need to transform the matrix to view space.
                var matrix = NumericsExtension.ComposeMatrix(worldPosition, worldRotation);

                // world bones are aligned such that armsensor offset is tilted to one side
                var trackedElbowAxisOriginInSensorWorldSpace = matrix.MultiplyPoint(NumericsExtension.MultiplyWithVector(NumericsExtension.Euler(mcu.calibrationOffset), -mcu.positionOffset));

                // The switch cases are the address constants, so addresses 0–4 fall to the finger
                // box.
                switch (mcu.byteAddr)
                {
                        case 7:
                        break;
                    case ARM_BONE_ID:
                        EntityGizmoShapes.DrawWireBox("armBox", matrix, s_armSensorOffset, s_armSensorSize, new Vector4(0, 0.2f, 1, 1));
                        break;
                    case HAND_BONE_ID:
                        // this sensor is nullified in new smartsuit version.
                        EntityGizmoShapes.DrawWireBox("handBox", matrix, s_handSensorOffset, s_handSensorSize, new Vector4(0, 0f, 1, 1));
                        break;
                    default:
                        EntityGizmoShapes.DrawWireBox("fingerBox", matrix, s_fingerSensorOffset, s_fingerSensorSize, new Vector4(0.1f, 0.2f, 0.8f, 1));
                        break;
                }

                // closure around origin
                EntitiesGizmo.DrawLine("offsetline", worldPosition, trackedElbowAxisOriginInSensorWorldSpace, new Vector4(0f, 1f, 1f, 1f));
            }
        }

        /// <summary>
        /// Draws the glove as seen from the EMF side. The hand frame is backed out of the address-7
        /// pose using the arm sensor's local pose, and each sensor is then laid out in that frame.
        /// It returns early when the arm sensor cannot be placed in the world.
        /// </summary>
        public static void DrawSensors(this SmartglovesComponent smartgloves, CoilProComponent emf, EntityTypes.Color.Color color, bool imuvectors = false)
        {

            // The return value is ignored; without an address-7 sensor, position and rotation stay
            // at origin and identity.
            TryGetArmSensorPosition(smartgloves, out var position, out var rotation);

            // We make the position and rotation as seen from outside the tracking volume.
            if (emf != null)
            {
                position = emf.TransformPosition(position);
                rotation = emf.TransformRotation(rotation);
            }

            // Looked up before the early return below, but only used after it.
            var armsensor = smartgloves.GetMCUComponentForSensorType(ARM_BONE_ID);
            if (!smartgloves.TryGetArmSensorInWorld(out var worldArmSensor))
                return;

            // Removing the arm sensor's local rotation and position turns the EMF pose into the
            // hand frame the sensors' local poses are measured in.
            var handRotation = rotation * Quaternion.Inverse(armsensor.entityLocalRotation);
            var handPosition = position + handRotation.MultiplyWithVector(-armsensor.entityLocalPosition);
            // Writes the arm sensor's EMF residual, to one decimal, at the EMF position.
            EntitiesGizmo.DrawText("residual", position, worldArmSensor.GetEmfResidual().ToString("0.0"), 2f, 0f);
            var handSensorRotation = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).entityWorldRotation;

            var matrix = NumericsExtension.ComposeMatrix(handPosition, handSensorRotation);
            EntityGizmoShapes.DrawWireBox("handBox", matrix, s_handSensorOffset, s_handSensorSize, EntityTypes.Color.Color.blue);
            EntityGizmoShapes.Pivot("handpivot", matrix, s_handSensorSize.Y, EntityTypes.Color.Color.blue);

            // foreach all smartglove bones
            foreach (var mcu in smartgloves.GetAllMCUComponents())
            {
                var emfSpacePosition = handPosition + handRotation.MultiplyWithVector(mcu.entityLocalPosition);

                Quaternion worldRotation = handRotation;
                if (mcu.byteAddr != HAND_BONE_ID)
                    worldRotation *= mcu.entityLocalRotation;


                // Address 7 is skipped here, so the case 7 branch in the switch below is never
                // reached.
                if (mcu.byteAddr == 7)
                {
                    // this sensor is implicitly used for type identification.
                    continue;
                }

                if (mcu.IsEMFSaturated || mcu.magnetometerOverflow)
                    color = EntityTypes.Color.Color.red;

                // since we have the same space there is no need to transform the matrix to view space.
                var matrix2 = NumericsExtension.ComposeMatrix(emfSpacePosition, worldRotation);

                switch (mcu.byteAddr)
                {
                        case 7:
                    // this sensor is implicitly used for type identification.
                    break;

                    case ARM_BONE_ID:
                        EntityGizmoShapes.DrawWireBox("armBox", matrix2, s_armSensorOffset, s_armSensorSize, color);
                        break;

                    case HAND_BONE_ID:
                        // this sensor is nullified in new smartsuit version.
                        EntityGizmoShapes.DrawWireBox("handBox", matrix2, s_handSensorOffset, s_handSensorSize, color);
                        EntityGizmoShapes.Pivot("handpivot", matrix2, s_handSensorSize.Y, color);
                        break;

                    default:
                        EntityGizmoShapes.DrawWireBox("fingerBox", matrix2, s_fingerSensorOffset, s_fingerSensorSize, color);
                        break;
                }

                if (imuvectors)
                {
                    // The acceleration has its handedness flipped and is taken into the sensor
                    // matrix's frame, then 1 is subtracted from Y before the ray is drawn.
                    var sensorAccel = matrix2.MultiplyPointVector(mcu.acceleration.FlipHandedness());
                    sensorAccel.Y -= 1;
                    EntitiesGizmo.DrawRay("accl", emfSpacePosition, sensorAccel, EntityTypes.Color.Color.magenta);
                }
            }
        }

        /// <summary>
        /// Calibrates the smartglove sensors.
        /// assumes that newton sensors are attached to newton bones, with correct bone length and known offset.
        /// </summary>
        private static void CalculateSmartglovesOffsets(NewtonComponent newton, SmartglovesComponent smartgloves)
        {
            // Covers addresses 5 and 6 only, the arm and hand sensors. For each, the
            // sensor-to-bone rotation and the sensor position in bone space become the stored
            // offsets.
            for (int i = 0 + 5; i < 7; i++)
            {
                var bone = GetBone(smartgloves, LeftHandDrivenBones[i], newton);
                var mcu = smartgloves.GetMCUComponentForSensorType((byte)i);
                var sensorTransform = mcu.entity.transform;

                var A = bone.rotation;
                var B = sensorTransform.rotation;
                // inverse(sensor) × bone is the rotation that takes the sensor's frame to the
                // bone's.
                Quaternion offset = Quaternion.Inverse(B) * A;


                // InverseTransformPoint expresses the sensor position in the bone's local space,
                // including its scale.
                var p = bone.InverseTransformPoint(sensorTransform.position);
                mcu.calibrationOffset = NumericsExtension.ToEuler(offset);
                // The arm sensor's X offset is cleared, which keeps it on the bone's YZ plane; the
                // hand sensor keeps all three components.
                if (i != HAND_BONE_ID) p.X = 0;
                mcu.positionOffset = p;
            }
        }

        /// <summary>
        /// Calibrates the smartglove sensors.
        /// assumes that newton sensors are attached to newton bones, with correct bone length and known offset.
        /// </summary>
        private static void CalculateSmartglovesSelectRotationOffsets(NewtonComponent newton, SmartglovesComponent smartgloves)
        {
            // Addresses 0–5. Finger sensors 0–4 get a zero rotation offset, and only the arm
            // sensor at 5 gets its sensor-to-bone rotation stored.
            for (int i = 0; i < 6; i++)
            {
                var bone = GetBone(smartgloves, LeftHandDrivenBones[i], newton);
                var mcu = smartgloves.GetMCUComponentForSensorType((byte)i);
                var sensorTransform = mcu.entity.transform;

                var A = bone.rotation;
                var B = sensorTransform.rotation;
                Quaternion offset = Quaternion.Inverse(B) * A;

                // Only i = 5 passes this test inside the loop.
                if (i >= 5)
                {
                    if (i == 0) offset = AzimuthRotation.Project(offset, Vector3.UnitZ);
                    mcu.calibrationOffset = NumericsExtension.ToEuler(offset);
                }
                else
                {
                    mcu.calibrationOffset = Vector3.Zero;
                }
            }
        }

        /// <summary>
        /// Squared distance of the arm sensor from the EMF origin. A missing or offline sensor
        /// gives float.MaxValue, so it sorts last when gloves are compared.
        /// </summary>
        public static float GetWorldSensorDistanceSquared(this SmartglovesComponent smartgloves)
        {
            if (smartgloves.TryGetArmSensorInWorld(out var armSensor) && !armSensor.isOffline)
            {
                return armSensor.position.LengthSquared();
            }
            else
            {
                return float.MaxValue;
            }
        }

        /// <summary>
        /// Reads the address-7 sensor's EMF pose. Without that sensor it outputs origin and
        /// identity and returns false.
        /// </summary>
        public static bool TryGetArmSensorPosition(this SmartglovesComponent smartgloves, out Vector3 Position, out Quaternion Rotation)
        {
            var armSensor = smartgloves.GetMCUComponentForSensorType(0x07);
            if (armSensor != null)
            {
                GetEMFPositionAndRotation(armSensor, out Position, out Rotation);

                return true;
            }
            Position = Vector3.Zero;
            Rotation = Quaternion.Identity;
            return false;
        }

        /// <summary>
        /// Converts a sensor's NED pose into entity space, then applies the stored spaceflip and
        /// the user forward correction, in that order.
        /// </summary>
        public static void GetEMFPositionAndRotation(this MCUSensorComponent roomArmSensor, out Vector3 Position, out Quaternion Rotation)
        {
            // FromNEDToEntities changes axis convention only. The stored corrections below are
            // applied afterwards.
            Vector3 sensorPositionInEntitySpace = roomArmSensor.position.FromNEDToEntities();
            Quaternion sensorRotationInEntitySpace = roomArmSensor.quaternion.FromNEDToEntities();

            // A spaceflip turns the rotation 180° about Y and negates the position's Y. For
            // example, (1, 2, 3) becomes (1, −2, 3) before the forward correction.
            if (roomArmSensor.spaceflip)
            {
                sensorRotationInEntitySpace = s_oneEighty * sensorRotationInEntitySpace;
                sensorPositionInEntitySpace = new Vector3(
                  sensorPositionInEntitySpace.X,
                  -sensorPositionInEntitySpace.Y,
                  sensorPositionInEntitySpace.Z
                );
            }

            // local user calibration
            Quaternion aimoffsetRotation = NumericsExtension.Euler(roomArmSensor.GetRawForwardDirection());

            // The stored raw forward direction, treated as Euler angles, rotates both position and
            // orientation. Forward calibration rewrites its Y (yaw) component.
            sensorPositionInEntitySpace = aimoffsetRotation.MultiplyWithVector(sensorPositionInEntitySpace);
            sensorRotationInEntitySpace = aimoffsetRotation * sensorRotationInEntitySpace;

            // Return Values
            Position = sensorPositionInEntitySpace;
            Rotation = Quaternion.Normalize(sensorRotationInEntitySpace);
        }

        /// <summary>
        /// Walks from the address-7 EMF pose through the arm sensor's local pose and the hand
        /// sensor's offsets to a hand position and rotation. The elbow point comes from the raw EMF
        /// position and the arm sensor's positionOffset. All three sensors must exist.
        /// </summary>
        internal static void GetHandPosition(this SmartglovesComponent smartgloves, out Vector3 handPosition, out Quaternion handRotation, out Vector3 elbowPosition, NewtonComponent newton = null)
        {
            var handsensor = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            var armsensor = smartgloves.GetMCUComponentForSensorType(ARM_BONE_ID);
            var forearmsensor = smartgloves.GetMCUComponentForSensorType(0x07);

            // our first goal is to determine the position of the non existing "wrist" sensor.
            // we know that this sensor is on the arm.

            // Calculate forearm sensor position in world;
            GetEMFPositionAndRotation(forearmsensor, out Vector3 elbowEmfPosition, out Quaternion emfForearmRotation);
            var p = elbowEmfPosition;

            // Removing the arm sensor's local rotation from the EMF rotation gives the frame the
            // glove's sensor local positions are measured in.
            var emfBoneSensorLocalRotation = emfForearmRotation * Quaternion.Inverse(armsensor.entityLocalRotation);

            // traverse along sensor axi
            // handposition is directly determined. - hand is unaffected by initial calibration
            p += emfBoneSensorLocalRotation.MultiplyWithVector(-armsensor.entityLocalPosition);
            // we now know the exact position of onbody part of the elbow axis

            // wrist handsensor is offset such that its perpendicular to arm on soft tissue exluding stretch
            // but newton can be longer or shorter.
            // first we can correct offset of hand imu
            emfBoneSensorLocalRotation *= handsensor.boneRotatioOffset;
            // The hand sensor's bone rotation offset is applied before stepping back by its
            // positionOffset, so that offset is read in the bone-aligned frame.
            p += emfBoneSensorLocalRotation.MultiplyWithVector(-handsensor.positionOffset);

            handPosition = p;
            handRotation = emfBoneSensorLocalRotation;
            // The elbow uses the EMF sensor's own rotation, not the hand frame built above.
            elbowPosition = elbowEmfPosition + emfForearmRotation.MultiplyWithVector(-armsensor.positionOffset);
        }

        // Methods

        public static void SetSmartglovesHorizontalAlignment(this NewtonComponent newtonComponent, BaseClip clip, List<object> bundledCommands)
        {
            // Each paired glove that exists gets its constraint set to whether the rig is paired
            // to body capture.
            if (newtonComponent.TryGetPairedSmartgloveLeft(out PairedSensorhubDevice<SmartglovesComponent> pairedleft, false)) SetSmartgloveConstraintHorizontalAlignment(pairedleft, newtonComponent.IsPairedToBodyCapture(), clip, bundledCommands);
            if (newtonComponent.TryGetPairedSmartgloveRight(out PairedSensorhubDevice<SmartglovesComponent> pairedright, false)) SetSmartgloveConstraintHorizontalAlignment(pairedright, newtonComponent.IsPairedToBodyCapture(), clip, bundledCommands);
        }

        /// <summary>
        /// Sets horizontallyAlign and keepLowerArm through BundleCommandsHelper for the glove's
        /// layer in the clip, then mirrors the values onto the constraint object. A glove without a
        /// SmartglovesConstraint is left alone.
        /// </summary>
        private static void SetSmartgloveConstraintHorizontalAlignment(PairedSensorhubDevice<SmartglovesComponent> pairedglove, bool setValue, BaseClip clip, List<object> bundledCommands)
        {
            if (pairedglove.liveAction.constraints.GetConstraintByType(typeof(SmartglovesConstraint)) is SmartglovesConstraint smartglovesConstraint)
            {
                BaseLayer glovelayer = clip.GetFirstLayerUsingAction(pairedglove.liveAction);
                // The && short-circuits, so if the first bundled set fails the second is not
                // attempted and the constraint fields stay as they were.
                if (BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, glovelayer, pairedglove.liveAction, smartglovesConstraint, "horizontallyAlign", string.Empty, setValue, bundledCommands)
                    && BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, glovelayer, pairedglove.liveAction, smartglovesConstraint, "keepLowerArm", string.Empty, setValue, bundledCommands))
                {
                    // Written directly only after both bundled sets succeed.
                    smartglovesConstraint.horizontallyAlign = setValue;
                    smartglovesConstraint.keepLowerArm = setValue;

                    _logger.Information("Smartglove constraint horizontal align for " + pairedglove.device.entity.name + " set to " + smartglovesConstraint.horizontallyAlign.ToString());
                }
                else
                {
                    _logger.Warning("Smartglove constraint horizontal align for " + pairedglove.device.entity.name + " failed.");
                }
            }
        }

        /// <summary>
        /// With an active clip in the rig's world, this follows whether the humanoid's body layer
        /// is active; otherwise it follows the rig's show-body setting.
        /// </summary>
        public static bool UseBodyPose(NewtonComponent newton)
        {
            if (IsRecordedNewton(newton))
            {
                return newton.humanoidComponent.IsBodyLayerActive;
            }
            else
            {
                return newton.GetShowNewtonBody();
            }
        }

        /// <summary>
        /// A rig counts as recorded whenever its world has an active clip player.
        /// </summary>
        public static bool IsRecordedNewton(NewtonComponent newton)
        {
            return newton.entity.world.TryGetActiveClip(out IClipPlayer _);
        }

        /// <summary>
        /// The mesh is cast with as, so a non-MeshComponent mesh reaches CreateCollidersOnMesh as
        /// null.
        /// </summary>
        public static void AddCollidersToNewton(NewtonComponent newton)
        {
            MeshComponent mesh = newton.meshComponent as MeshComponent;
            CreationTools.CreateCollidersOnMesh(mesh);
        }


        /// <summary>
        /// Collects three captured glove poses and solves, for each sensor, the point that stays
        /// fixed across them. These pivots are then matched to rig landmarks to set the hand
        /// sensor's offsets. Expected use: SetCalibrationPose for each pose, GetReady, then
        /// EstimateOriginsAndUpdateOffsets.
        /// </summary>
        public class SmartglovesCalibration
        {
            /// <summary>
            /// Local pose of one sensor relative to the glove, with a derived pointing direction,
            /// angle and plane; ordering is by angle.
            /// </summary>
            public struct FingerPose : IComparable
            {
                public Vector3 position;

                public Quaternion rotation;

                public Vector3 direction => rotation.MultiplyWithVector(FINGERFORWARD);
                /// <summary>
                /// Signed angle of the finger's pointing direction from −Z about X.
                /// </summary>
                public float angle => NumericsExtension.SignedAngle(-Vector3.UnitZ, direction, Vector3.UnitX);

                /// <summary>
                /// The plane's normal is the position with its component along the sensor's local X
                /// removed, and its distance is that vector's length. The normal is not normalized,
                /// so D equals its length.
                /// </summary>
                public Plane plane
                {
                    get
                    {
                        var x = rotation.MultiplyWithVector(Vector3.UnitX);
                        var projPos = position.ProjectOnPlane(x);
                        return new Plane(projPos, projPos.Magnitude());
                    }
                }

                public Matrix4x4 localMatrix => NumericsExtension.ComposeMatrix(position, rotation);

                public FingerPose(MCUSensorComponent mcu)
                {
                    position = mcu.entityLocalPosition;
                    rotation = mcu.entityLocalRotation;
                }

                /// <summary>
                /// Orders by angle; a non-FingerPose object makes this compare as greater.
                /// </summary>
                public int CompareTo(object obj)
                {
                    if (obj is FingerPose pose)
                    {
                        return angle.CompareTo(pose.angle);
                    }
                    return 1;
                }
            }

            /// <summary>
            /// Snapshot of every sensor's local pose at one moment, indexed by address.
            /// </summary>
            private class SmartglovePose
            {
                public Vector3[] positions;
                public Quaternion[] rotations;

                public int Size => positions?.Length ?? 0;

                public SmartglovePose(SmartglovesComponent smartgloves)
                {
                    // A missing MCU leaves its slot at default values: a zero position and an
                    // all-zero quaternion, not identity.
                    int count = smartgloves.GetSensorCount();
                    positions = new Vector3[count];
                    rotations = new Quaternion[count];
                    for (int i = 0; i < count; i++)
                    {
                        MCUSensorComponent mcu = smartgloves.GetMCUComponentForSensorType((byte)i);
                        if (mcu != null)
                        {
                            positions[i] = mcu.entityLocalPosition;
                            rotations[i] = mcu.entityLocalRotation;
                        }
                    }
                }
            }

            private readonly SmartglovesComponent _smartgloves;
            private readonly ILogger _logger;

            /// <summary>
            /// One slot per SmartglovesCalibrationPose value; the enum value indexes this array.
            /// </summary>
            private SmartglovePose[] _calibrationposes = new SmartglovePose[3];
            /// <summary>
            /// Per-sensor pivot found by EstimateOriginsAndUpdateOffsets. The constructor resizes
            /// it to the glove's sensor count, and each estimate starts from the previous result.
            /// </summary>
            internal readonly Vector3[] _calibratedOrigins = new Vector3[7]; // sensorsCount
            private bool _calibrationestimated = false;

            /// <summary>
            /// The six list slots start null; nothing in this class creates the lists.
            /// </summary>
            public readonly List<FingerPose>[] fingerposes = new List<FingerPose>[6];

            /// <summary>
            /// Binds the calibration to one glove. Calling the constructor discards any earlier
            /// poses and pivots.
            /// </summary>
            public SmartglovesCalibration(SmartglovesComponent sg)
            {
                _smartgloves = sg;
                _calibrationposes = new SmartglovePose[3];
                _calibratedOrigins = new Vector3[sg.GetSensorCount()];
                _calibrationestimated = false;
                _logger = Logger.GetLogger<SmartglovesCalibration>();
            }

            /// <summary>
            /// Captures the glove's current sensor local poses into the slot for this pose,
            /// replacing any earlier capture.
            /// </summary>
            public void SetCalibrationPose(SmartglovesCalibrationPose pose)
            {
                if (_calibrationposes == null) _calibrationposes = new SmartglovePose[3];
                _calibrationposes[(int)pose] = new SmartglovePose(_smartgloves);
            }

            /// <summary>
            /// Like InverseTransformPoint, but it undoes only position and rotation and ignores
            /// scale.
            /// </summary>
            private static Vector3 InverseTransformPointNoScale(TransformComponent transform, Vector3 point)
            {
                return Quaternion.Inverse(transform.rotation).MultiplyWithVector(point - transform.position);
            }

            // Pose1: closed fist wrist flex
            // Pose2: straight wrist hanging down
            // Pose3: opermitted wrist extend
            //        finger    mcuaddr
            // para,  thumb     0             <-
            // sup,   index     1
            // pro,   middle    2
            // inf,   ring      3
            // tho,   little    4
            // arm              5             <-
            // hand             6
            private void Estimate(int index)
            {
                // Solves the pivot for one sensor across all three captured poses, starting from
                // its previous pivot. Every pose slot must be filled, which GetReady checks.
                var initialLocalPivot = _calibratedOrigins[index];

                var localTransforms = new Matrix4x4[_calibrationposes.Length];
                for (int i = 0; i < localTransforms.Length; i++)
                {
                    localTransforms[i] = NumericsExtension.ComposeMatrix(_calibrationposes[i].positions[index], _calibrationposes[i].rotations[index]);
                }
                _calibratedOrigins[index] = CommonPivotForMatricies(localTransforms, initialLocalPivot);
            }

            /// <summary>
            /// True only when all three pose slots are filled.
            /// </summary>
            public bool GetReady()
            {
                if (_calibrationposes != null && _calibrationposes.Length == 3)
                {
                    bool ok0 = _calibrationposes[0] != null;
                    bool ok1 = _calibrationposes[1] != null;
                    bool ok2 = _calibrationposes[2] != null;
                    return ok0 && ok1 && ok2;
                }
                return false;
            }

            /// <summary>
            /// Requires GetReady to be true. First the pivot of every sensor is solved. Then rig
            /// landmarks in unscaled hand bone space (index proximal, little proximal and the hand
            /// bone origin) are matched to the pivots of sensors 1, 4 and 5 to set the hand
            /// sensor's offsets, and the estimated hand width is logged.
            /// </summary>
            public void EstimateOriginsAndUpdateOffsets(SmartglovesComponent smartgloves, HumanoidComponent humanoid)
            {
                // Estimate Pivots for all sensors;
                for (int i = 0; i < _calibrationposes[0].Size; i++)
                    Estimate(i);

                // Side selection relies on the +1 rule in GetBoneTransform.
                bool rightHand = smartgloves.IsRight;

                // fancy minimize axis space transferation
                // create signal points
                TransformComponent handBone = GetBoneTransform(humanoid, HumanBodyBone.LeftHand, rightHand);
                var hbToMetacarpalA = GetBoneTransform(humanoid, HumanBodyBone.LeftIndexProximal, rightHand);
                var hbToPinky = GetBoneTransform(humanoid, HumanBodyBone.LeftLittleProximal, rightHand);
                // The third landmark is the hand bone origin, matched to the arm sensor's pivot
                // below.
                var fromHand = new Vector3[] {
                    InverseTransformPointNoScale(handBone, hbToMetacarpalA.position),
                    InverseTransformPointNoScale(handBone, hbToPinky.position),
                    Vector3.Zero };

                // hbToMetacarpalA and hbToPinky are undefined by sensor
                var toHand = new Vector3[] {
                    _calibratedOrigins[1],
                    _calibratedOrigins[4],
                    _calibratedOrigins[5]};

                // These current values are passed by ref. AlignCalibrationPoints overwrites both
                // whenever it returns true, and they are written back only then.
                var hypoPositionOffset = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).positionOffset;
                var hypoRotationOffset = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).calibrationOffset;
                if (AlignCalibrationPoints(handBone, smartgloves.entity.transform, fromHand, toHand, ref hypoPositionOffset, ref hypoRotationOffset))
                {
                    smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).calibrationOffset = hypoRotationOffset;
                    smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).positionOffset = hypoPositionOffset;
                }

                _calibrationestimated = true;

                // the width of your hand
                float width = Vector3.Distance(_calibratedOrigins[1], _calibratedOrigins[4]);
                // The width is the distance between the index and little sensor pivots.
                _logger.Information($"{smartgloves.entity.name} hand width is {width}");
            }


            /// <summary>
            /// Finds relative poisition of pivot in all matricies.
            /// </summary>
            private Vector3 CommonPivotForMatricies(Matrix4x4[] matricies, Vector3 start)
            {
                // Fixed-point search for a point that stays put as the sensor moves between poses,
                // for example the joint it rotates about. The start point is first expressed in
                // pose 0's local frame.
                Vector3 pivotOffset = matricies[0].Inverse().MultiplyPoint3x4(start);
                // must not be infinity, upper limit as safety
                for (int k = 0; k < 100; k++)
                {
                    // local sensor positions
                    Vector3 polledPoints = Vector3.Zero;
                    // Each iteration maps the candidate into every pose. 1/(i+1) makes the lerp an
                    // incremental mean: for points a, b and c it gives a, then (a+b)/2, then
                    // (a+b+c)/3.
                    for (int i = 0; i < matricies.Length; i++)
                    {
                        Vector3 p = matricies[i].MultiplyPoint3x4(pivotOffset);
                        polledPoints = Vector3.Lerp(polledPoints, p, 1.0f / (i + 1));
                    }

                    // refine origin in first space
                    pivotOffset = Vector3.Zero;
                    // The mean point is then brought back into each pose's local frame, and those
                    // local points are averaged in the same way for the next candidate.
                    for (int i = 0; i < matricies.Length; i++)
                    {
                        Vector3 p = matricies[i].Inverse().MultiplyPoint3x4(polledPoints);
                        pivotOffset = Vector3.Lerp(pivotOffset, p, 1.0f / (i + 1));
                    }
                }

                // The loop runs exactly 100 times, with no convergence test. The result is
                // expressed through pose 0, in the same space as the captured local poses.
                return matricies[0].MultiplyPoint3x4(pivotOffset);
            }

            // https://answers.unity.com/questions/1289902/how-do-i-find-a-pivot-for-a-bunch-of-transforms.html?childToView=1289922#answer-1289922
            private Vector3 CommonPivotForFingerPose(FingerPose[] poses, Vector3 start)
            {
                // Same fixed-point pivot search as CommonPivotForMatricies, over FingerPose
                // matrices instead of captured glove poses.
                Vector3 pivotOffset = poses[0].localMatrix.Inverse().MultiplyPoint3x4(start);

                // must not be infinity, upper limit as safety
                for (int i = 0; i < 100; i++)
                {
                    // local sensor positions
                    Vector3 polledPoints = Vector3.Zero;
                    for (int j = 0; j < poses.Length; j++)
                    {
                        Vector3 p = poses[j].localMatrix.MultiplyPoint3x4(pivotOffset);
                        polledPoints = Vector3.Lerp(polledPoints, p, 1.0f / (j + 1));
                    }

                    // refine origin in first space
                    pivotOffset = Vector3.Zero;
                    for (int j = 0; j < poses.Length; j++)
                    {
                        Vector3 p = poses[j].localMatrix.Inverse().MultiplyPoint3x4(polledPoints);
                        pivotOffset = Vector3.Lerp(pivotOffset, p, 1.0f / (j + 1));
                    }
                }

                return poses[0].localMatrix.MultiplyPoint3x4(pivotOffset);
            }

            /// <summary>
            /// With includeSideways false: the zero vector plus six unit vectors in the YZ plane at
            /// 60° steps, seven in all. With true, the zero vector is replaced by (−1,1,0), (0,1,0)
            /// and (1,1,0), nine in all.
            /// </summary>
            private Vector3[] HexagonDirection(bool includeSideways)
            {
                var v = new List<Vector3>();
                if (includeSideways)
                {
                    for (int i = -1; i < 2; i++)
                    {
                        v.Add(new Vector3(i, 1, 0));
                    }
                }
                else
                {
                    v.Add(new Vector3(0, 0, 0));
                }

                for (int i = 0; i < 6; i++)
                {
                    v.Add(NumericsExtension.AngleAxis(60f * i, Vector3.UnitX).MultiplyWithVector(Vector3.UnitZ));
                }

                return v.ToArray();
            }

            /// <summary>
            /// All 125 integer offsets with each component from −2 to 2.
            /// </summary>
            private Vector3[] CubeDirection()
            {
                var v = new List<Vector3>();
                for (int i = -2; i < 3; i++)
                {
                    for (int j = -2; j < 3; j++)
                    {
                        for (int k = -2; k < 3; k++)
                        {
                            v.Add(new Vector3(i, j, k));
                        }
                    }
                }
                return v.ToArray();
            }

            /// <summary>
            /// Local grid search that nudges a root pivot and an end pivot to make each pose's
            /// root-to-end distance as equal as possible. Each iteration tries 9 root offsets × 7
            /// end offsets, each 0.001 per step around the values held at the start of that
            /// iteration.
            /// </summary>
            public void RefineStartAndEndPivot(FingerPose[] poses, ref Vector3 rootPivot, ref Vector3 endPivot, int maxIterations = 10)
            {
                var initialEndCompensation = endPivot;
                var initialStartCompensation = rootPivot;

                var tempEndCompensation = initialEndCompensation;
                var tempStartCompensation = initialStartCompensation;

                // The best error found persists across iterations, so a candidate is accepted only
                // if it improves on every earlier one. It starts at 100.
                float leastVolume = 100f;

                var dir1 = HexagonDirection(false);
                var dir2 = HexagonDirection(true);

                // With 10 iterations the end pivot can drift at most 10 × 0.001 = 0.01 in distance
                // before clamping.
                float searchDistance = 0.001f;
                for (int k = 0; k < maxIterations; k++)
                {
                    var posAtStartOfLoop = tempEndCompensation;
                    var rootAtStartOfLoop = tempStartCompensation;
                    foreach (var offset2 in dir2)
                    {
                        var sideOffset = rootAtStartOfLoop + offset2 * searchDistance;
                        foreach (var offset1 in dir1)
                        {
                            float min = float.MaxValue;
                            float max = 0;
                            var endOffsetAttempt = posAtStartOfLoop + offset1 * searchDistance;

                            for (int i = 0; i < poses.Length; i++)
                            {
                                // The end candidate is carried by the pose's rotation and
                                // position, and its distance from the root candidate is measured.
                                var endPosInWorld = poses[i].position + NumericsExtension.MultiplyWithVector(poses[i].rotation, endOffsetAttempt);
                                var distance = Vector3.Distance(sideOffset, endPosInWorld);

                                var plane = poses[i].plane;
                                var pos2 = sideOffset.ProjectOnPlane(plane.Normal) + plane.Normal * plane.D;
                                // Adds the square root of the distance from the root candidate to
                                // a point built from the pose's plane.
                                distance += (float)Math.Sqrt(Vector3.Distance(sideOffset, pos2));

                                min = distance < min ? distance : min;
                                max = distance > max ? distance : max;
                            }
                            // The spread between the largest and smallest per-pose distance is the
                            // error to minimize.
                            var sideWaysError = max - min;
                            if (sideWaysError < leastVolume)
                            {
                                leastVolume = sideWaysError;
                                tempEndCompensation = endOffsetAttempt;
                                tempStartCompensation = sideOffset;
                            }

                        }
                    }
                    // After each iteration the end pivot is held to Z in [0.005, 0.030], Y equal
                    // to 0.030 and X equal to 0, so the next iteration searches around the clamped
                    // value.
                    tempEndCompensation.Z = Mathf.Clamp(tempEndCompensation.Z, 0.005f, 0.030f);
                    tempEndCompensation.Y = Mathf.Clamp(tempEndCompensation.Y, 0.030f, 0.030f);
                    tempEndCompensation.X = 0;
                }

                endPivot = tempEndCompensation;
                rootPivot = tempStartCompensation;
            }

            /// <summary>
            /// Rigidly aligns three local points under one transform to three under another. It
            /// returns false without writing when either root is null, the target points are null,
            /// or fewer than three points are given. Only the first three points are used.
            /// </summary>
            internal static bool AlignCalibrationPoints(TransformComponent rootTarget, TransformComponent rootToAlign, Vector3[] localTargetpoints, Vector3[] localToAlignpoints, ref Vector3 positionOffset, ref Vector3 rotationOffset)
            {
                if (rootTarget == null
                  || rootToAlign == null
                  || localTargetpoints == null
                  || localTargetpoints.Length < 3
                  || localToAlignpoints.Length < 3)
                    return false;

                var staTrans = new Vector3[localTargetpoints.Length];
                var posTrans = new Vector3[localToAlignpoints.Length];

                // Points are rotated into world orientation but not scaled or translated; the root
                // positions are added later.
                for (int i = 0; i < 3; i++)
                {
                    staTrans[i] = rootTarget.rotation.MultiplyWithVector(localTargetpoints[i]);
                    posTrans[i] = rootToAlign.rotation.MultiplyWithVector(localToAlignpoints[i]);
                }

                // Each triangle defines a frame with p1 − p0 as forward and p2 − p0 as up.
                var Q1 = QuaternionExtensions.LookRotation(staTrans[1] - staTrans[0], staTrans[2] - staTrans[0]);
                var Q2 = QuaternionExtensions.LookRotation(posTrans[1] - posTrans[0], posTrans[2] - posTrans[0]);

                // Rotation that turns the align frame into the target frame.
                var diffQ = Q1 * Quaternion.Inverse(Q2);

                // The centres are the midpoints of points 0 and 1 only. Point 2 affects
                // orientation but not the translation.
                var staCentre = rootTarget.position + (staTrans[0] + staTrans[1]) / 2f; // Relative to parent space
                var posCentre = rootToAlign.position + NumericsExtension.MultiplyWithVector(diffQ, (posTrans[0] + posTrans[1]) / 2f);
                var posOffset = staCentre - posCentre;

                // The new align root position is stored in the target root's local space.
                positionOffset = rootTarget.InverseTransformPoint(rootToAlign.position + posOffset);
                // The align root's corrected world rotation is re-expressed relative to the target
                // root and stored as Euler angles.
                rotationOffset = (Quaternion.Inverse(rootTarget.rotation) * diffQ * rootToAlign.rotation).ToEuler();

                return true;
            }

            /// <summary>
            /// Draws every captured pose's sensors as grey cubes around a hand origin rebuilt from
            /// the lower arm. Once estimation has run, it also draws lines from sensors 1, 4 and 5
            /// to their pivots and from the index and little proximal bones to the pivots of
            /// sensors 1 and 4.
            /// </summary>
            public void DrawCalibrationPoses(SmartglovesComponent smartgloves, HumanoidComponent humanoid)
            {
                bool rightHand = smartgloves.IsRight;
                var posoffset = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).positionOffset;

                var handbone = SmartGlovesNewtonRelations.GetBoneTransform(humanoid, HumanBodyBone.LeftHand, rightHand);
                var lowerarmbone = SmartGlovesNewtonRelations.GetBoneTransform(humanoid, HumanBodyBone.LeftLowerArm, rightHand);

                var m = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
                var unitq = m.GetWorldBoneTransformRotation();

                // The hand origin is rebuilt from the lower arm: the hand's local position scaled
                // by its X lossy scale, then the hand sensor's offset in the sensor's world bone
                // rotation.
                var trackedZeroInWorld = lowerarmbone.position + lowerarmbone.rotation.MultiplyWithVector(handbone.localPosition * handbone.lossyScale.X) + unitq.MultiplyWithVector(posoffset);
                foreach (var pose in _calibrationposes)
                {
                    // Slots not yet captured are skipped, so this can run before all three poses
                    // exist.
                    if (pose == null)
                    {
                        continue;
                    }

                    for (int i = 0; i < pose.Size; i++)
                    {
                        var position = trackedZeroInWorld + unitq.MultiplyWithVector(pose.positions[i]);
                        var rotation = Quaternion.Normalize(unitq * pose.rotations[i]);
                        var matrix = NumericsExtension.ComposeMatrix(position, rotation);
                        EntityGizmoShapes.DrawWireBox("", matrix, Vector3.Zero, new Vector3(0.01f, 0.01f, 0.01f), new Vector4(0.6f, 0.6f, 0.6f, 1));


                        // Pivots are zero until EstimateOriginsAndUpdateOffsets sets the flag, so
                        // pivot lines wait for it.
                        if (_calibrationestimated)
                        {
                            var trackedElbowAxisOriginInWorld = trackedZeroInWorld + unitq.MultiplyWithVector(_calibratedOrigins[i]);
                            if (i == 1 || i == 4 || i == 5)
                            {
                                EntitiesGizmo.DrawLine("", position, trackedElbowAxisOriginInWorld, new Vector4(0, 1, 1, 1));
                            }

                            if (i == 1)
                            {
                                EntitiesGizmo.DrawLine("", SmartGlovesNewtonRelations.GetBoneTransform(humanoid, HumanBodyBone.LeftIndexProximal, rightHand).position, trackedElbowAxisOriginInWorld, new Vector4(1, 0, 0, 1));
                            }

                            if (i == 4)
                            {
                                EntitiesGizmo.DrawLine("", SmartGlovesNewtonRelations.GetBoneTransform(humanoid, HumanBodyBone.LeftLittleProximal, rightHand).position, trackedElbowAxisOriginInWorld, new Vector4(1, 0, 0, 1));
                            }
                        }
                    }
                }
            }
        }
    }
}
