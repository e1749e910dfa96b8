/*
 * Drives a humanoid's arm, hand and finger bones from smartglove sensor rotations. Execute
 * resolves the constrained NewtonComponent and the glove component from the animatables, places
 * the fingers in the hand using a hand width, then calls Run. Run reads the hand sensor (MCU6) and
 * the forearm sensor (MCU5). It can nudge the hand sensor's heading toward the forearm bone and
 * can build an upper-arm pose. It then sets forearm and hand rotations and passes to FingerPoser2
 * for the five fingers. Reference index 0 is the constrained Newton component and index 1 is the
 * glove source.
 */
using System;
using EntityTypes;
using MessagePack;
using EntityTypes.Animation;
using Entities.Abstractions.Helper;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence.IWorld;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.Helper;
using EntityMathematics.Extensions;
using Jalvorix.Configuration;
using Serilog;

using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Time = EntityTypes.Time;
using Mathf = EntityMathematics.Mathf;
using Euler = EntityMathematics.Extensions.NumericsExtension;
using Angle = EntityMathematics.Extensions.Vector3Extensions;
using Color = EntityTypes.Color.Color;
using EntitiesGizmo = Entities.Persistence.EntitiesGizmo;
using LookRotation = EntityMathematics.Extensions.QuaternionExtensions;

namespace Entities.Animation.Constraints 
{
    [MessagePackObject(false)]
    public class SmartglovesConstraint : ComponentConstraint<NewtonComponent>
    {
        const int NUMBER_OF_FINGERS = 5;
        /// <summary>
        /// Passed as the blend amount to SetForwardHorizontallyAlign on every run; being below 1 it
        /// selects the smoothed forward-direction update, so the heading correction spreads over
        /// many frames instead of applying at once.
        /// </summary>
        const float IMU_TO_SKELETON_ALIGNMENT_SPEED = 1f / 300f;

        #region ExposedProperties
        [IgnoreMember]
        public override string FriendlyName => "Smartgloves";
        [IgnoreMember]
        public override int componentCount => 2;

        [ExposedProperty("Smartgloves"), Key("Smartgloves")]
        public ConstraintComponentReference<SmartglovesComponent> smartgloveSource { get; set; } = new ConstraintComponentReference<SmartglovesComponent>();

        [ExposedProperty("Constrain Glove to arm orientation"), Key("horizontallyAlign")] public bool horizontallyAlign = false;
        /// <summary>
        /// Passed negated to Run as driveLowerArm, so true leaves the forearm unchanged by the
        /// forearm sensor.
        /// </summary>
        [ExposedProperty("Keep lower arm pose"), Key("keepLowerArm")] public bool keepLowerArm = true;
        /// <summary>
        /// Passed negated to Run as driveHand; not serialized, so it falls back to false after
        /// loading.
        /// </summary>
        [IgnoreMember, ExposedProperty("Keep Hand Pose")] public bool keepHand = false;
        [ExposedProperty("Simulate Upper Arm"), Key("driveUpperArm")] public bool driveUpperArm = true;
        /// <summary>
        /// Default is read from settings each time a constraint is constructed, and the value is
        /// not serialized.
        /// </summary>
        [IgnoreMember, ExposedProperty("Finger Hinge Limit")] public bool fingerHingeLimit = SettingsManager.Current.GetValue("FeatureFlags.OverrideFingerHingeLimit", true);
        [IgnoreMember, ExposedProperty("Debug")] public bool debug = false;
        #endregion


        #region Private Data

        
        [IgnoreMember]
        private readonly ILogger _logger;

        #endregion





        #region MonoBehaviour
        public SmartglovesConstraint()
        {
            _logger = Logger.GetLogger<SmartglovesConstraint>();
        }
        #endregion





        #region Public Functions
        /// <summary>
        /// forceExecute bypasses the active check; a missing Newton, glove or humanoid component
        /// makes the call do nothing.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false) 
        {
            if (!forceExecute && !isConstraintActive) return;
            var newton = constrainedComponent.GetReferencedComponent(animatables);
            if (newton == null) return;
            var smartglove = smartgloveSource.GetReferencedComponent(animatables);
            if (smartglove == null) return;

            var humanoid = newton.humanoidComponent;
            if (humanoid == null) return;

            // Prefers the glove's own positive HandWidth, then the absolute actor-profile width,
            // else 0; e.g. glove 0 and profile -8.5 gives 8.5.
            float handWidth = smartglove.HandWidth > 0 ? smartglove.HandWidth : (newton.actorProfileComponent != null ? Mathf.Abs(newton.actorProfileComponent.handWidth) : 0f);
            SmartGlovesNewtonRelations.PoseFingersInHand(humanoid, smartglove.IsRight, handWidth, false);

            Run(smartglove, newton, horizontallyAlign, !keepLowerArm, driveUpperArm, !keepHand, debug, fingerHingeLimit);
        }

        /// <summary>
        /// Relies on each right-side HumanBodyBone value directly following its left counterpart,
        /// so LeftHand plus 1 selects RightHand.
        /// </summary>
        static TransformComponent GetBoneTransform(HumanoidComponent Humanoid, HumanBodyBone leftSideBone, bool rightHand)
        {
            HumanBodyBone bone = (HumanBodyBone)( ( int)leftSideBone + (rightHand ? 1 : 0) );
            return Humanoid.GetBoneEntity(bone).transform;
        }

        /// <summary>
        /// Rotates the hand sensor's forward direction so the glove's Y axis follows the forearm
        /// bone's heading. ascentDot is 0 when the arm is horizontal (90° from up) and 1 when it
        /// points straight up or down; at 45° it is |0.5 - 1| = 0.5. Both axes are flattened onto
        /// the horizontal plane for a yaw-only twist. That twist degrades as the arm nears
        /// vertical, so the result is blended toward rollerDrop, a rotation projected about +Y or
        /// -Y according to whether the arm points up or down.
        /// </summary>
        public static void SetForwardHorizontallyAlign(MCUSensorComponent handMCU, MCUSensorComponent armMCU, TransformComponent armBone, float amount = 1f)
        {
            Quaternion gloveWorldRotation = handMCU.entityRotation * armMCU.GetCalibratedEntityLocalRotation();
            Vector3 gloveWorldForward = gloveWorldRotation.MultiplyWithVector(Vector3.UnitY);
            Vector3 armWorldDrive = armBone.rotation.MultiplyWithVector(Vector3.UnitY);
            float ascentDot = Mathf.Abs(Angle.Angle(armWorldDrive, Vector3.UnitY) / 90f - 1f);
            float sign = (float)Math.Sign(armWorldDrive.Y);

            gloveWorldForward.Y = 0;
            armWorldDrive.Y = 0;
            
            var rollerDrop = AzimuthRotation.Project(AzimuthRotation.WorldRotation(gloveWorldRotation, armBone.rotation), Vector3.UnitY * sign);
            Quaternion twist = Angle.FromToRotation(gloveWorldForward, armWorldDrive);
            Quaternion worldTwist = Quaternion.Lerp(twist, rollerDrop, ascentDot);

            var handTwist = Euler.ToEuler(worldTwist.Invert());

            // Amounts below 1 blend toward the new direction; 1 or more sets it directly.
            if (amount < 1f)
            {
                handMCU.SetSmoothForwardDirection(handTwist, amount);
            }
            else 
            {
                handMCU.SetRawForwardDirection(handTwist);
            }
        }

        /// <summary>
        /// Poses each finger's parent bone, bone and child from its sensor. The hand is briefly
        /// rotated to the sensor frame so finger positions are measured in it, and its local
        /// rotation is restored at the end. Finger sensors are looked up by sensor type 0 to 4,
        /// matching the finger index, and a finger without a sensor is left as it is.
        /// </summary>
        private static void FingerPoser2(SmartglovesComponent smartgloves, HumanoidComponent humanoid, bool hinges)
        {
            bool rightHand = smartgloves.IsRight;
            var handMCU = smartgloves.GetMCUComponentForSensorType(EntityTypes.SensorType.MCU6);
            if (handMCU == null) return;

            TransformComponent handTransform = GetBoneTransform(humanoid, HumanBodyBone.LeftHand, rightHand);
            Quaternion handLocalRotation = handTransform.localRotation;

            Quaternion gloveVla = handMCU.entityWorldRotation;
            handTransform.rotation = gloveVla * Euler.Euler(handMCU.calibrationOffset);
            Vector3 handPosition = handTransform.TransformPoint(handMCU.positionOffset);

            for (int i = 0; i < NUMBER_OF_FINGERS; i++)
            {
                TransformComponent bone = GetBoneTransform(humanoid, SmartGlovesNewtonRelations.LeftHandDrivenBones[i], rightHand);
                TransformComponent boneParent = bone.parent;
                TransformComponent boneChild = bone.GetChild(0);


                var mcu = smartgloves.GetMCUComponentForSensorType((byte)i);
                if (mcu == null) continue;

                Quaternion vla = gloveVla * mcu.GetCalibratedEntityLocalRotation();
                Vector3 drive = vla.MultiplyWithVector(Vector3.UnitX);
                Vector3 offset = handPosition + gloveVla.MultiplyWithVector(mcu.entityLocalPosition);
                // Estimates the finger base position from the hand position, the sensor's local
                // position and its position offset, the offset divided by the bone's X scale.
                Vector3 gloveBase = offset + vla.MultiplyWithVector(-mcu.positionOffset / bone.lossyScale.X);

                // Aims the parent bone from its position toward the estimated base with the
                // sensor's X axis as up; the fixed Euler turn maps that look frame onto the bone's
                // axes.
                var poserDirection = LookRotation.LookRotation(gloveBase - boneParent.position, drive) * Euler.Euler(0f, -90f, 90f);

                // The rotation left for the bone itself relative to its parent.
                var poserDecomp = Quaternion.Inverse(poserDirection) * vla;

                const bool doRootHingeLimit = true;
                // For every finger but index 0, a bend pitch under 10° rotates the parent about
                // drive by -pitch + 10t, t mapping -10..10 to 0..1. For example, pitch -20 gives t
                // 0 and 20°; pitch 0 gives t 0.5 and 5°; pitch 5 gives t 0.75 and 2.5°.
                if (i > 0 && doRootHingeLimit)
                {
                    Vector3 fwd = poserDecomp.MultiplyWithVector(Vector3.UnitY);
                    fwd.X = 0; 
                    // A zero-length vector after dropping X skips the limit.
                    if (Angle.NormalizeSafe(ref fwd))
                    { 
                        float pitch = (float)Math.Acos(fwd.Y) * Math.Sign(fwd.Z) * -Mathf.Rad2Deg;
                        if (pitch < 10f)
                        {
                            float t = Mathf.InverseLerp(-10f, 10f, pitch);
                            poserDirection = Euler.AngleAxis(-pitch + 10f * t, drive) * poserDirection;
                            poserDecomp = Quaternion.Inverse(poserDirection) * vla;
                        }
                    }
                }
                // Keeps only the part of the bone's rotation about its X axis, i.e. the hinge
                // bend.
                Quaternion hinge = AzimuthRotation.Project(poserDecomp, Vector3.UnitX);

                // The rotation that carries the hinge-only Y axis onto the full Y axis, i.e. the
                // sideways lift that the hinge drops.
                Quaternion hingePreLift = Angle.FromToRotation((poserDirection * hinge).MultiplyWithVector(Vector3.UnitY), (poserDirection * poserDecomp).MultiplyWithVector(Vector3.UnitY));

                // With hinge limiting, a quarter of the dropped lift moves onto the parent and the
                // bone keeps the pure hinge.
                if (i > 0 && hinges)
                {
                    poserDirection = Quaternion.Lerp(Quaternion.Identity, hingePreLift, 0.25f) * poserDirection;
                    poserDecomp = hinge;
                }

                boneParent.rotation = poserDirection;
                bone.localRotation = poserDecomp;
                // The child bone follows with two thirds of the hinge bend.
                boneChild.localRotation = Quaternion.Lerp(Quaternion.Identity, hinge, 2f/3f);
            }

            handTransform.localRotation = handLocalRotation;
        }

        /// <summary>
        /// Both the hand (MCU6) and forearm (MCU5) sensors are required; without either, nothing is
        /// posed.
        /// </summary>
        public static void Run(SmartglovesComponent smartgloves, NewtonComponent newton, bool horizontallyAlign = true, bool driveLowerArm = false, bool driveUpperArm = true, bool driveHand = true, bool debug = false, bool fingerHingeLimit = false)
        {
            bool rightHand = smartgloves.IsRight;
            HumanoidComponent humanoid = newton.humanoidComponent;

            var handMCU = smartgloves.GetMCUComponentForSensorType(EntityTypes.SensorType.MCU6);

            if (handMCU == null)
            {
                return;
            }
            
            // get lower arm mcu
            var armMCU = smartgloves.GetMCUComponentForSensorType(EntityTypes.SensorType.MCU5);
            if (armMCU == null)
            {
                return;
            }

            var hand = GetBoneTransform(humanoid, HumanBodyBone.LeftHand, rightHand);
            var forearm = GetBoneTransform(humanoid, HumanBodyBone.LeftLowerArm, rightHand);
            var shoulder = GetBoneTransform(humanoid, HumanBodyBone.LeftUpperArm, rightHand);

            if (horizontallyAlign)
            {
                // The heading correction only runs when CoilPro is not available.
                bool isCoilProAvailable = smartgloves.IsCoilProAvailable();

                if (!isCoilProAvailable)
                    SetForwardHorizontallyAlign(handMCU, armMCU, forearm, IMU_TO_SKELETON_ALIGNMENT_SPEED);

                if (debug && driveLowerArm)
                {
                    // Drawn before the forearm is overwritten, so it shows the arm's earlier pose.
                    EntitiesGizmo.DrawLine("old arm", forearm.position, hand.position, Color.cyan);
                }
            }

            Quaternion gloveModelSpaceRotation = handMCU.entityWorldRotation;
            // The arm sensor's calibrated rotation is relative to the hand sensor, so it is
            // composed onto the hand's world rotation.
            Quaternion armRotation = gloveModelSpaceRotation * armMCU.GetCalibratedEntityLocalRotation();

            // fabricate upper arm pose if no body pose drives it
            if (!horizontallyAlign && !SmartGlovesNewtonRelations.UseBodyPose(newton) && driveLowerArm && driveUpperArm)
            {
                var sign = smartgloves.sign;
                var armNWorld = armRotation.MultiplyWithVector(-Vector3.UnitY);
                var t = (sign * armNWorld.X + 0f) * 0.5f;

                var r1 = AzimuthRotation.AzimuthVectorToRotation(new Vector3(30f, 0f, 90f * sign), AzimuthRotation.RollAxis.X);
                var r2 = AzimuthRotation.AzimuthVectorToRotation(new Vector3(0f, -60f * sign, 90f * sign), AzimuthRotation.RollAxis.X);
                var postureRotation = Quaternion.Lerp(r1, r2, t);
                var worldShoulderT = Mathf.Clamp01((armNWorld.Y + 1f) / 2f);
                var worldShoulderRotation = AzimuthRotation.AzimuthVectorToRotation(new Vector3(0, 0, 90f * sign), AzimuthRotation.RollAxis.X);
                shoulder.rotation = Quaternion.Lerp(postureRotation, worldShoulderRotation, 1 - worldShoulderT);
            }

            if (driveLowerArm) forearm.rotation = armRotation;

            Vector3 handOffsetRotation = handMCU.calibrationOffset;
            // Must precede FingerPoser2, which captures and later restores the hand's local
            // rotation.
            hand.rotation = gloveModelSpaceRotation * Euler.Euler(handOffsetRotation);

            FingerPoser2(smartgloves, humanoid, fingerHingeLimit);

            // Runs after finger posing, so the fingers keep the sensor pose while the forearm and
            // hand return to reference-pose rotations, even when driveLowerArm set the forearm.
            if (!driveHand)
            {
                forearm.SetModelRotation(humanoid.referencePose.GetRotation(smartgloves.IsRight ? HumanBodyBone.RightLowerArm : HumanBodyBone.LeftLowerArm, false));
                hand.SetModelRotation(humanoid.referencePose.GetRotation(smartgloves.IsRight ? HumanBodyBone.RightHand : HumanBodyBone.LeftHand, false));
            }
        }

        /// <summary>
        /// Resets only the forearm's local rotation and the glove entity's local rotation to
        /// identity.
        /// </summary>
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var newton = constrainedComponent.GetReferencedComponent(animatables);
            if (newton == null) return;

            var smartglove = smartgloveSource.GetReferencedComponent(animatables);
            if (smartglove == null) return;

            var humanoid = newton.humanoidComponent;
            if (humanoid == null) return;
            
            bool rightHand = smartglove.IsRight;
            var forearm = GetBoneTransform(humanoid, HumanBodyBone.LeftLowerArm, rightHand);
            if (forearm != null)forearm.localRotation = Quaternion.Identity;
            smartglove.entity.transform.localRotation = Quaternion.Identity;
        }

        /// <summary>
        /// Index 0 goes to the base class for the constrained component, 1 sets the glove source,
        /// and any other index is logged and rejected.
        /// </summary>
        public override bool SetComponentReference(int index, string componentPath, string animatableKey)
        {
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentPath, animatableKey);
                case 1:
                    smartgloveSource.componentPath = componentPath;
                    smartgloveSource.animatableKey = animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        /// <summary>
        /// Mirrors SetComponentReference; rejected indices return null for both outputs.
        /// </summary>
        public override bool GetComponentReference(int index, out string componentPath, out string animatableKey)
        {
            switch (index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentPath, out animatableKey);
                case 1:
                    componentPath = smartgloveSource.componentPath;
                    animatableKey = smartgloveSource.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    componentPath = null;
                    animatableKey = null;
                    return false;
            }
        }

        public override BaseConstraint Copy()
        {
            var copied = base.Copy() as SmartglovesConstraint;
            // Replaces the glove reference left by base.Copy with a copy of this one.
            copied.smartgloveSource = smartgloveSource.Copy() as ConstraintComponentReference<SmartglovesComponent>;
            return copied;
        }
        #endregion


    }
}
