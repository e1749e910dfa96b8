/*
 * Estimates a whole-body position from IMU sensors by integrating each sensor's acceleration into
 * a world-space estimate and reconciling it with where the posed humanoid model puts that sensor.
 * Each Update copies the input parameters and integrates every sensor. It then sets foot locks,
 * moves the hip bone to the average sensor-implied position and re-samples the model-side
 * positions. After that it damps linked sensors toward each other and the model, optionally solves
 * leg IK, and blends a tracker error. Reset seeds all state from the calibration pose and starts a
 * cooldown that forces a fixed step and zeroed motion. StoreRuntimeState and RestoreRuntimeState
 * snapshot the same state into MessagePack objects.
 */
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using Entities.Abstractions.Helper;
using Entities.Animation.Layers.PostProcess;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using EntityTypes.Animation;
using MessagePack;
using Serilog;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    public class SensorBodyModel
    {
        /// <summary>
        /// The value is used twice: as the height added above the hip when searching for the lowest
        /// sensor, and as a snapSpacing threshold. A snapSpacing at or above it (for example 100)
        /// switches UpdateLocksFromProvider to height-gated locks and drops the vertical part of
        /// the tracker term in ComputePositionAdjustmentsForDamping.
        /// </summary>
        public const float DISABLED_SNAPSPACING_STEP_HEIGHT = 100;

        /// <summary>
        /// The IK rig built over the humanoid. ApplyKinematics and ApplyKneeDirectionNow pose its
        /// legs, and GetLegTwistAngles and ApplyKinematic read them back.
        /// </summary>
        private readonly IKbody filteredActorKinematic;

        private ComponentReference<NewtonComponent> newtonComponentReference { get; set; } = new ComponentReference<NewtonComponent>();
        public NewtonComponent NewtonComponent => newtonComponentReference.component;

        private ComponentReference<HumanoidComponent> humanoidComponentReference { get; set; } = new ComponentReference<HumanoidComponent>();
        public HumanoidComponent HumanoidComponent => humanoidComponentReference.component;

        /// <summary>
        /// These yield null when the humanoid or the bone entity is absent. hipTransform is
        /// dereferenced without a check in FindAndSetLowestSensor, SensorsWeightSumUnaligned,
        /// DetermineNewBodyPosition, ApplyKinematics and the runtime-state methods, so the Hips
        /// bone must resolve before any of them runs.
        /// </summary>
        private TransformComponent hipTransform => HumanoidComponent?.GetBoneEntity(HumanBodyBone.Hips)?.transform;
        private TransformComponent leftLegTransform => HumanoidComponent?.GetBoneEntity(HumanBodyBone.LeftUpperLeg)?.transform;
        private TransformComponent rightLegTransform => HumanoidComponent?.GetBoneEntity(HumanBodyBone.RightUpperLeg)?.transform;

        /// <summary>
        /// Filled once by ConstructRichSensorCache. GetRichSensor indexes it directly, so asking
        /// for a type without a sensor throws KeyNotFoundException.
        /// </summary>
        public IReadOnlyDictionary<SmartsuitMCUSensorType, RichIMUSensor> sensorTypeToRichSensorMap { get; private set; }

        /// <summary>
        /// The per-frame inputs. Update copies the caller's instance into the private _param field,
        /// so the model never holds the caller's object and later edits to it do not affect a
        /// running frame.
        /// </summary>
        [MessagePackObject(true)]
        public class BodyModelParam
        {
            public bool leftFoot { get; set; }
            public bool rightFoot { get; set; }
            public bool useKeys { get; set; }
            public bool snapLocking { get; set; }
            public bool applyKinematic { get; set; } = false;
            public bool useSoftIK { get; set; }
            public bool useMultiSensor { get; set; }
            public float snapSpacing { get; set; }
            public float deltaTime { get; set; }
            public Vector3 trackerBonePosition { get; set; }
            public Quaternion trackerBoneRotation { get; set; }
            public HumanBodyBone trackerAttachedToBone { get; set; }
            public Vector3 cogOffset { get; set; }
            public float TrackerConfidence { get; set; }
            public float TrackerCorrectionValue { get; set; }
            public float TrackerLevelConfidence { get; set; }

            /// <summary>
            /// Copies every property one by one. All of them are bools, floats, Vector3, Quaternion
            /// or the bone enum, so the copy shares no mutable state with other.
            /// </summary>
            public void CopyFrom(BodyModelParam other)
            {
                this.leftFoot = other.leftFoot;
                this.rightFoot = other.rightFoot;
                this.useKeys = other.useKeys;
                this.snapLocking = other.snapLocking;
                this.applyKinematic = other.applyKinematic;
                this.useSoftIK = other.useSoftIK;
                this.useMultiSensor = other.useMultiSensor;
                this.snapSpacing = other.snapSpacing;
                this.deltaTime = other.deltaTime;
                this.trackerBonePosition = other.trackerBonePosition;
                this.trackerBoneRotation = other.trackerBoneRotation;
                this.trackerAttachedToBone = other.trackerAttachedToBone;
                this.cogOffset = other.cogOffset;
                this.TrackerConfidence = other.TrackerConfidence;
                this.TrackerCorrectionValue = other.TrackerCorrectionValue;
                this.TrackerLevelConfidence = other.TrackerLevelConfidence;
            }

            /// <summary>
            /// trackerBonePosition, trackerBoneRotation and cogOffset keep their previous values.
            /// trackerAttachedToBone becomes -1, which is also the value IsTrackerAttached and the
            /// tracker branch in Update read next.
            /// </summary>
            public void Reset()
            {
                this.leftFoot = false;
                this.rightFoot = false;
                this.useKeys = false;
                this.snapLocking = false;
                this.applyKinematic = false;
                this.useSoftIK = false;
                this.useMultiSensor = false;
                this.snapSpacing = 0;
                this.deltaTime = 0;
                this.trackerAttachedToBone = (HumanBodyBone)(-1);
                this.TrackerConfidence = 0;
                this.TrackerCorrectionValue = 0;
                this.TrackerLevelConfidence = 0;
            }
        }

        /// <summary>
        /// Per-sensor state made of two parallel estimates. The world estimate is integrated from
        /// the MCU data in Update; the model estimate is sampled from the posed IMU transform in
        /// UpdateModelData. The outer class pulls the world estimate toward the model and
        /// neighbouring sensors. MonkeyData holds a ground-contact offset for feet, hips and hands.
        /// </summary>
        public class RichIMUSensor
        {
            public readonly SmartsuitMCUSensorType sensorType;
            public readonly HumanBodyBone humanBodyBone;
            /// <summary>
            /// The step last passed to Update. UpdateModelData divides by it, and Reset sets it
            /// back to 0.
            /// </summary>
            private float deltaTime;

            private readonly ComponentReference<PositionRotationOffsetComponent> imuTransformReference = new ComponentReference<PositionRotationOffsetComponent>();
            public PositionRotationOffsetComponent imuTransform => imuTransformReference.component;

            /// <summary>
            /// Read live from the posed model, so the value changes as soon as the hip bone is
            /// moved. That is why the outer Update samples it again after DetermineNewBodyPosition.
            /// </summary>
            public Vector3 ModelIMUPosition => imuTransform.GetWorldPosition();

            /// <summary>
            /// These are public fields rather than properties so the outer class can assign single
            /// components such as worldIMUPosition.Y. C# does not allow assigning a member of a
            /// struct returned by a property.
            /// </summary>
            public Vector3 worldIMUPosition = Vector3.Zero;
            public Vector3 worldIMUVelocity = Vector3.Zero;
            public Vector3 worldIMUAcceleration { get; private set; } = Vector3.Zero;
            public Quaternion previousIMUWorldRotation = Quaternion.Identity;
            public Quaternion worldIMURotationVelocity { get; private set; } = Quaternion.Identity;
            public Quaternion worldIMURotationAcceleration { get; private set; } = Quaternion.Identity;
            public Vector3 modelPosition { get; private set; } = Vector3.Zero;
            public Vector3 modelVelocity { get; private set; } = Vector3.Zero;
            /// <summary>
            /// Starts at Vector3Extensions.Down rather than zero, and Stop restores the same value.
            /// </summary>
            public Vector3 modelAcceleration { get; private set; } = Vector3Extensions.Down;
            public MonkeyData monkeyModel { get; set; }
            public bool isLocked { get; set; }
            /// <summary>
            /// Set by ConstructConnectionLinks. ComputePositionAdjustmentsForDamping walks this
            /// array, so it must be filled before the first Update.
            /// </summary>
            public SmartsuitMCUSensorType[] connectedSensors { get; set; }

            public RichIMUSensor(SmartsuitMCUSensorType sensorType, HumanBodyBone humanBodyBone, PositionRotationOffsetComponent imuTransform)
            {
                this.sensorType = sensorType;
                this.humanBodyBone = humanBodyBone;
                imuTransformReference.component = imuTransform;
                monkeyModel = new MonkeyData();
            }

            /// <summary>
            /// Clears velocities, accelerations and the rotation history and replaces the contact
            /// model. Positions are kept, so a stopped sensor stays where it was.
            /// </summary>
            public void Stop()
            {
                this.modelVelocity = Vector3.Zero;
                this.modelAcceleration = Vector3Extensions.Down;
                this.worldIMUVelocity = Vector3.Zero;
                this.worldIMUAcceleration = Vector3.Zero;
                this.worldIMURotationVelocity = Quaternion.Identity;
                this.worldIMURotationAcceleration = Quaternion.Identity;
                this.previousIMUWorldRotation = Quaternion.Identity;
                this.monkeyModel = new MonkeyData();
            }

            /// <summary>
            /// Shifts the world and model estimates by the same amount, so their difference is
            /// unchanged. That difference drives the hip solve and the damping.
            /// </summary>
            public void Teleport(Vector3 amount)
            {
                this.worldIMUPosition += amount;
                this.modelPosition += amount;
            }

            /// <summary>
            /// Places the sensor at its calibration-pose location: the IMU's local position passed
            /// through the bone's calibration matrix, plus offset. World and model start equal, so
            /// their difference is zero on the first frame.
            /// </summary>
            public void Reset(EntityTypes.Transform calibrationModelTransform, Vector3 offset)
            {
                Vector3 initialPosition = calibrationModelTransform.localToWorldMatrix.MultiplyPoint3x4(this.imuTransform.LocalPosition);
                initialPosition += offset;

                this.Stop();

                this.deltaTime = 0;
                this.modelPosition = initialPosition;
                this.worldIMUPosition = initialPosition;
                this.previousIMUWorldRotation = Quaternion.Identity;
            }

            /// <summary>
            /// Integrates one frame of MCU data. When the component for this type is missing, the
            /// method returns before touching anything, so the sensor keeps its previous motion
            /// state and deltaTime.
            /// </summary>
            public void Update(SmartsuitProComponent smartsuitProComponent, float deltaTime)
            {
                MCUSensorComponent mcuComponent = smartsuitProComponent.GetMCUComponentForSensorType(this.sensorType);
                if (mcuComponent == null) //Invalid data
                    return;

                this.deltaTime = deltaTime;

                //3. Evaluate overall rotation motion data
                Quaternion imuWorldRotation = mcuComponent.entityWorldRotation;
                // inverse(previous) * current gives the frame-to-frame rotation, which is stored
                // as the rotation velocity. The rotation acceleration is the change between two
                // consecutive such deltas. Neither is divided by time.
                Quaternion imuRotationAcceleration = Quaternion.Inverse(this.previousIMUWorldRotation) * imuWorldRotation;
                this.worldIMURotationAcceleration = Quaternion.Inverse(this.worldIMURotationVelocity) * imuRotationAcceleration;
                this.worldIMURotationVelocity = imuRotationAcceleration;
                this.previousIMUWorldRotation = imuWorldRotation;

                //4. Evaluate overall linear motion data
                Vector3 previousIMUAcceleration = this.worldIMUAcceleration;
                // The sum is later scaled by Helper.Physics.G, so entityWorldAcceleration and this
                // offset are both in multiples of that constant.
                Vector3 g = Vector3Extensions.Down * 1.01f;

                this.worldIMUAcceleration = mcuComponent.entityWorldAcceleration + g;

                Vector3 previousVelocity = this.worldIMUVelocity;

                // Trapezoidal step: the mean of the previous and current acceleration times dt.
                // Example: previous 0, current 1 (in G units), dt 0.01 gives a change of 0.005·G.
                Vector3 deltaVelocity = ((this.worldIMUAcceleration * Helper.Physics.G) + (previousIMUAcceleration * Helper.Physics.G)) * deltaTime * 0.5f;
                this.worldIMUVelocity += deltaVelocity;

                // The position step is the mean of the old and new velocity times dt, plus
                // deltaVelocity·dt added on top.
                Vector3 deltaPosition = (((this.worldIMUVelocity + previousVelocity) * deltaTime) * 0.5f) + deltaVelocity * deltaTime;
                this.worldIMUPosition += deltaPosition;
            }

            /// <summary>
            /// Finite differences against the last sampled model position. It has to run after the
            /// hip has moved, which AdaptSensorsToModelPosition does, so the difference includes
            /// this frame's body motion.
            /// </summary>
            public void UpdateModelData()
            {
                Vector3 curPosition = this.ModelIMUPosition;
                Vector3 modelPositionDelta = (curPosition - this.modelPosition) / this.deltaTime;
                this.modelAcceleration = (modelPositionDelta - this.modelVelocity) / (float)Math.Sqrt(this.deltaTime);
                this.modelVelocity = modelPositionDelta;
                this.modelPosition = curPosition;
            }

            /// <summary>
            /// Ground-contact state per sensor. position is the offset that the foot height is
            /// corrected by; contact has its Y forced to 0; previousRelativeConctact is the
            /// IMU-to-lowest-point offset stored in the sensor's local frame.
            /// </summary>
            [MessagePackObject(true)]
            public class MonkeyData : ICloneable
            {
                public Vector3 position = Vector3.Zero;
                public Vector3 previousRelativeConctact = Vector3.Zero;
                public Vector3 contact = Vector3.Zero;
                public Vector3 velocity = Vector3.Zero;
                public Vector3 acceleration = Vector3.Zero;

                /// <summary>
                /// The explicit interface member delegates to the typed Clone. Every field is a
                /// Vector3, so the clone is fully independent.
                /// </summary>
                object ICloneable.Clone()
                {
                    return Clone();
                }

                public MonkeyData Clone()
                {
                    return new MonkeyData
                    {
                        position = this.position,
                        previousRelativeConctact = this.previousRelativeConctact,
                        contact = this.contact,
                        velocity = this.velocity,
                        acceleration = this.acceleration
                    };
                }
            }

            /// <summary>
            /// A serialisable copy of the motion state only. isLocked, connectedSensors and the
            /// contact model are not included; the contact model is stored in a separate list.
            /// </summary>
            [MessagePackObject(true)]
            public class RichIMUSensorRuntimeData
            { 
                public Vector3 modelPosition;
                public Vector3 modelVelocity;
                public Vector3 modelAcceleration;

                public Vector3 worldIMUPosition;
                public Vector3 worldIMUVelocity;
                public Vector3 worldIMUAcceleration;

                public Quaternion worldIMURotationVelocity;
                public Quaternion worldIMURotationAcceleration;
                public Quaternion previousIMUWorldRotation;
            }

            /// <summary>
            /// Overwrites the motion fields and copies the contact values into the existing
            /// monkeyModel instance rather than replacing it.
            /// </summary>
            public void RetrieveModelData(RichIMUSensorRuntimeData sensorData, MonkeyData monkeyData)
            {

                this.modelPosition = sensorData.modelPosition;
                this.modelVelocity = sensorData.modelVelocity;
                this.modelAcceleration = sensorData.modelAcceleration;

                this.worldIMUPosition = sensorData.worldIMUPosition;
                this.worldIMUVelocity = sensorData.worldIMUVelocity;
                this.worldIMUAcceleration = sensorData.worldIMUAcceleration;

                this.worldIMURotationVelocity = sensorData.worldIMURotationVelocity;
                this.worldIMURotationAcceleration = sensorData.worldIMURotationAcceleration;
                this.previousIMUWorldRotation = sensorData.previousIMUWorldRotation;

                this.monkeyModel.position = monkeyData.position;
                this.monkeyModel.previousRelativeConctact = monkeyData.previousRelativeConctact;
                this.monkeyModel.contact = monkeyData.contact;
                this.monkeyModel.velocity = monkeyData.velocity;
                this.monkeyModel.acceleration = monkeyData.acceleration;
            }
        }

        /// <summary>
        /// Built in enum order from Enum.GetValues. List indices are used as keys by the stackalloc
        /// adjustment span and by the runtime-data lists, so the order must be the same when a
        /// snapshot is stored and when it is restored.
        /// </summary>
        public readonly List<RichIMUSensor> sensors;
        public RichIMUSensor GetRichSensor(SmartsuitMCUSensorType sensorType) => this.sensorTypeToRichSensorMap[sensorType];

        public Vector3 bodyPosition { get; private set; } = Vector3.Zero;
        public Vector3 bodyVelocity { get; private set; } = Vector3.Zero;
        public Vector3 bodyAcceleration { get; private set; } = Vector3.Zero;

        /// <summary>
        /// Set from the suit timestamp on each Update and carried through the runtime state.
        /// </summary>
        private float currentTime = 0;
        /// <summary>
        /// Null until FindAndSetLowestSensor first selects a sensor. LinkDampSensors and
        /// WeightOfSensor dereference it.
        /// </summary>
        private RichIMUSensor lowestSensor = null;
        /// <summary>
        /// Equals bodyPosition + cogOffset after each valid solve. DetermineNewBodyPosition uses it
        /// as the previous position when it derives velocity.
        /// </summary>
        private Vector3 centerOfGravity = Vector3.Zero;
        /// <summary>
        /// Starts at 1 after Reset. Each cooldown Update uses a fixed 0.01 step and subtracts
        /// 10·0.01 = 0.1, so the cooldown lasts about ten calls.
        /// </summary>
        private float resetCooldownSeconds = 1;
        /// <summary>
        /// A 0-to-1 ramp for the tracker's damping weight. It grows by dt on each LinkDampSensors
        /// call and drops to 0 while no tracker is attached; with dt 0.02 it reaches 1 after 50
        /// frames.
        /// </summary>
        private float _vpWeight = 0;
        /// <summary>
        /// TrackerError trails TrackerErrorTarget through the Lerp at the end of Update.
        /// </summary>
        public Vector3 TrackerError { get; private set; } = Vector3.Zero;
        public Vector3 TrackerErrorTarget { get; private set; } = Vector3.Zero;

        private readonly BodyModelParam _param = new BodyModelParam();
        private readonly ILogger _logger;

        /// <summary>
        /// True only for bone values from Hips up to, but not including, AssumedLength.
        /// </summary>
        private bool IsTrackerAttached => _param.trackerAttachedToBone >= HumanBodyBone.Hips && _param.trackerAttachedToBone < HumanBodyBone.AssumedLength;

        public Vector3 leftFootPreIKPosition {  get; private set; } = Vector3.Zero;
        public Vector3 rightFootPreIKPosition {  get; private set; } = Vector3.Zero;

        /// <summary>
        /// Creates one RichIMUSensor per enum value except Unknown, each bound to the IMU transform
        /// that newtonComponent maps to its type. It then builds the lookup map and link arrays,
        /// which Update depends on, and finally places everything at the calibration pose through
        /// Reset.
        /// </summary>
        public SensorBodyModel(NewtonComponent newtonComponent, Vector3 offset)
        {
            this._logger = Logger.GetLogger<SensorBodyModel>();

            this.newtonComponentReference.component = newtonComponent;
            this.humanoidComponentReference.component = newtonComponent.humanoidComponent;

            this.filteredActorKinematic = new IKbody(HumanoidComponent);
            this.sensors = new List<RichIMUSensor>();

            var sensorTypeArray = (SmartsuitMCUSensorType[])Enum.GetValues(typeof(SmartsuitMCUSensorType));

            for (var i = 0; i < sensorTypeArray.Length; i++)
            {
                SmartsuitMCUSensorType sensorType = sensorTypeArray[i];
                if (sensorType == SmartsuitMCUSensorType.Unknown)
                {
                    continue;
                }

                HumanBodyBone humanBodyBone = NewtonComponent.ConvertMCUSensorTypeToHumanBodyBone(sensorType);
                RichIMUSensor richIMUSensor = new RichIMUSensor(sensorType, humanBodyBone, newtonComponent.imuTransformMap[sensorType].component);

                this.sensors.Add(richIMUSensor);
            }

            this.ConstructRichSensorCache();
            this.ConstructConnectionLinks();

            this.currentTime = 0;

            this.Reset(offset);
        }

        /// <summary>
        /// Order matters in this method. The hip solve reads locks set just before it, the model
        /// sampling reads the hip just moved, and the damping reads both estimates after that.
        /// </summary>
        public void Update(SmartsuitProComponent smartsuitProComponent, BodyModelParam inputParam)
        {
            this._param.CopyFrom(inputParam);

            this.currentTime = smartsuitProComponent.timeStamp.GetSeconds();

            float deltaTime;
            // During the cooldown a fixed 0.01 step is used and the input deltaTime is ignored.
            // Otherwise deltaTime is capped at 1 (1.5 becomes 1), and a value of 0 or less ends
            // the frame with only _param and currentTime updated.
            if (this.resetCooldownSeconds > 0)
                deltaTime = 0.01f;
            else
            {
                deltaTime = Mathf.ClampFromAbove(this._param.deltaTime, 1f);
                if (deltaTime <= 0)
                    return;
            }

            // Pushes TrackerCorrectionValue to every sensor's MCU component before any of them is
            // read this frame.
            this.UpdateSensorsForwardDirection(smartsuitProComponent, inputParam.TrackerCorrectionValue);
            this.UpdateSensors(smartsuitProComponent, deltaTime);

            // Locks must be current here because DetermineNewBodyPosition chooses its branch from
            // the foot locks.
            this.UpdateLocksFromProvider();
            Vector3 hipSum = this.SensorsWeightSumUnaligned();
            // A sum whose Z is exactly 0 selects the gravity-only branch, which ignores the
            // sensors.
            this.DetermineNewBodyPosition(hipSum, deltaTime, hipSum.Z != 0);

            // Samples model positions again now that the hip has moved, so the model velocities
            // include the body motion.
            this.AdaptSensorsToModelPosition();

            // During the cooldown all velocities are zeroed after sampling. The jump from the
            // calibration pose therefore leaves no residual motion.
            if (this.resetCooldownSeconds > 0)
                this.Stop();

            this.LinkDampSensors(deltaTime);

            if (this._param.applyKinematic)
                this.ApplyKinematic();

            // Clamped to [0,1], so it never goes negative and the cooldown test stays simple.
            this.resetCooldownSeconds = Mathf.Clamp01(this.resetCooldownSeconds - deltaTime * 10);

            // With a tracker and a positive confidence, the target error is the tracker position
            // minus the current bone position. The error moves toward it by the unclamped input
            // deltaTime times confidence: with dt 0.02 and confidence 0.5 it covers 1% of the gap.
            // Without a tracker the error decays 1% per call.
            if ((int)this._param.trackerAttachedToBone < 23 && this._param.TrackerConfidence > 0)
            {
                var targetError = (this._param.trackerBonePosition - this.HumanoidComponent.GetBoneEntity(this._param.trackerAttachedToBone).transform.position);

                this.TrackerErrorTarget = targetError;
                this.TrackerError = Vector3.Lerp(this.TrackerError, targetError, this._param.deltaTime * this._param.TrackerConfidence);
            }
            else
            {
                this.TrackerErrorTarget = Vector3.Zero;
                this.TrackerError = Vector3.Lerp(this.TrackerError, Vector3.Zero, 0.01f);
            }
        }

        /// <summary>
        /// Shifts every tracked position by amount. With resetTracker false, the target is moved
        /// the opposite way while TrackerError itself stays as it is.
        /// </summary>
        public void Teleport(Vector3 amount, bool resetTracker = true)
        {
            if (resetTracker)
            {
                this.TrackerError = Vector3.Zero;
                this.TrackerErrorTarget = Vector3.Zero;
            }
            else
            {
                this.TrackerErrorTarget -= amount;
            }
            this.bodyPosition += amount;
            this.centerOfGravity += amount;
            this.leftFootPreIKPosition += amount;
            this.rightFootPreIKPosition += amount;
            foreach (RichIMUSensor sensor in sensors)
            {
                sensor.Teleport(amount);
            }
        }

        /// <summary>
        /// Puts the body at the calibration hips and each sensor at its bone's calibration pose,
        /// and locks foot sensors. centerOfGravity gets offset added while bodyPosition does not.
        /// The 1-second cooldown restarts, and TrackerErrorTarget is left as it was.
        /// </summary>
        public void Reset(Vector3 offset)
        {
            this.bodyPosition = newtonComponentReference.component.GetCalibrationPoseTransform(HumanBodyBone.Hips).position;

            foreach (RichIMUSensor richSensor in this.sensors)
            {
                richSensor.Reset(newtonComponentReference.component.GetCalibrationPoseTransform(richSensor.humanBodyBone), offset);
                if (SmartsuitMCUSensorTypeHelper.IsFoot(richSensor.sensorType))
                    richSensor.isLocked = true;
            }

            this.bodyVelocity = Vector3.Zero;
            this.bodyAcceleration = Vector3.Zero;
            this.currentTime = 0;
            this.lowestSensor = null;
            this._param.Reset();

            this.centerOfGravity = this.bodyPosition + offset;
            this.resetCooldownSeconds = 1;
            this._vpWeight = 0;
            this.TrackerError = Vector3.Zero;

            this.leftFootPreIKPosition = Vector3.Zero;
            this.rightFootPreIKPosition = Vector3.Zero;
        }

        /// <summary>
        /// Components missing for a type are skipped through the null-conditional call.
        /// </summary>
        private void UpdateSensorsForwardDirection(SmartsuitProComponent smartsuitProComponent, float correctionValue)
        {
            foreach (RichIMUSensor richSensor in sensors)
            {
                MCUSensorComponent mcuComponent = smartsuitProComponent.GetMCUComponentForSensorType(richSensor.sensorType);
                mcuComponent?.SetForwardDirectionCorrection(correctionValue);
            }
        }

        /// <summary>
        /// Integrates every sensor. For foot, hip and hand sensors it then advances the
        /// ground-contact model, and finally it chooses the lowest sensor.
        /// </summary>
        private void UpdateSensors(SmartsuitProComponent smartsuitProComponent, float deltaTime)
        {
            foreach (RichIMUSensor richSensor in sensors)
            {
                richSensor.Update(smartsuitProComponent, deltaTime);

                if (
                   SmartsuitMCUSensorTypeHelper.IsFoot(richSensor.sensorType)
                   || SmartsuitMCUSensorTypeHelper.IsHip(richSensor.sensorType)
                   || SmartsuitMCUSensorTypeHelper.IsHand(richSensor.sensorType))
                {
                    MCUSensorComponent mcuComponent = smartsuitProComponent.GetMCUComponentForSensorType(richSensor.sensorType);
                    if (mcuComponent == null)
                        continue;

                    // currentMonkeyPosition is the offset from the IMU to the lowest point of the
                    // bone's collider.
                    Vector3 lowestPoint = NewtonComponent.boneMeshColliders[richSensor.humanBodyBone].component.LowestPoint();
                    // The stored local offset is rotated by the new sensor rotation. The contact
                    // then shifts by how that offset moved, its Y is flattened to 0, and position
                    // becomes the contact relative to the new offset. Example: with no rotation
                    // and an unchanged offset d, the contact c stays c, position stays c − d, and
                    // velocity is 0.
                    Vector3 rotatedPastContact = mcuComponent.entityWorldRotation.MultiplyWithVector(richSensor.monkeyModel.previousRelativeConctact);
                    Vector3 currentContact = richSensor.monkeyModel.contact;
                    Vector3 rotatedContactDelta = currentContact - rotatedPastContact;
                    Vector3 currentMonkeyPosition = lowestPoint - richSensor.ModelIMUPosition;
                    currentContact = (rotatedContactDelta + currentMonkeyPosition);
                    currentContact.Y = 0;
                    rotatedContactDelta = currentContact - currentMonkeyPosition;
                    var previousMonkeyVelocity = richSensor.monkeyModel.velocity;
                    // Velocity and acceleration are finite differences over this frame's
                    // deltaTime, using the contact position from the previous frame.
                    richSensor.monkeyModel.velocity = (rotatedContactDelta - richSensor.monkeyModel.position) / deltaTime;
                    richSensor.monkeyModel.acceleration = (richSensor.monkeyModel.velocity - previousMonkeyVelocity) / deltaTime;
                    richSensor.monkeyModel.contact = currentContact;
                    richSensor.monkeyModel.position = rotatedContactDelta;
                    // The offset is stored in the sensor's local frame so the next frame can
                    // re-rotate it with the new rotation.
                    richSensor.monkeyModel.previousRelativeConctact = Quaternion.Inverse(mcuComponent.entityWorldRotation).MultiplyWithVector(currentMonkeyPosition);
                }
            }

            this.FindAndSetLowestSensor();
        }

        /// <summary>
        /// The threshold starts at hip Y + 100. A foot sensor qualifies when its corrected height
        /// (model Y minus contact Y) is below the threshold; hip and hand sensors always qualify.
        /// Each qualifying sensor becomes lowestSensor and lowers the threshold to its own model Y,
        /// so the last qualifier in list order wins.
        /// </summary>
        private void FindAndSetLowestSensor()
        {
            var previous = this.hipTransform.position.Y + DISABLED_SNAPSPACING_STEP_HEIGHT;
            
            for (var i = 0; i < sensors.Count; i++)
            {
                RichIMUSensor richSensor = sensors[i];
                if (
                   (previous > richSensor.ModelIMUPosition.Y - richSensor.monkeyModel.position.Y && SmartsuitMCUSensorTypeHelper.IsFoot(richSensor.sensorType))
                   || SmartsuitMCUSensorTypeHelper.IsHip(richSensor.sensorType)
                   || SmartsuitMCUSensorTypeHelper.IsHand(richSensor.sensorType))
                {
                    this.lowestSensor = richSensor;
                    previous = richSensor.ModelIMUPosition.Y;
                }
            }
        }

        /// <summary>
        /// Acts only when useKeys is set; otherwise the locks keep their last values, and Reset
        /// locks the feet. With snapSpacing at or above 100, a requested lock holds only for the
        /// lower foot or when both feet are within 0.1 in height. Example: left at 0.05 and right
        /// at 0.2 gives delta −0.15, so only the left may lock.
        /// </summary>
        private void UpdateLocksFromProvider()
        {
            if (this._param.useKeys)
            {
                var deltaHeight = GetRichSensor(SmartsuitMCUSensorType.LeftFoot).modelPosition.Y - GetRichSensor(SmartsuitMCUSensorType.RightFoot).modelPosition.Y;

                var sameHeight = Mathf.Abs(deltaHeight) < 0.1f;
                if (this._param.snapSpacing >= SensorBodyModel.DISABLED_SNAPSPACING_STEP_HEIGHT)
                {
                    var lForceTrue = sameHeight || deltaHeight <= 0;
                    GetRichSensor(SmartsuitMCUSensorType.LeftFoot).isLocked = this._param.leftFoot && lForceTrue;
                
                    var rForceTrue = sameHeight || deltaHeight > 0;
                    GetRichSensor(SmartsuitMCUSensorType.RightFoot).isLocked = this._param.rightFoot && rForceTrue;
                }
                else
                {
                    GetRichSensor(SmartsuitMCUSensorType.LeftFoot).isLocked = this._param.leftFoot;
                    GetRichSensor(SmartsuitMCUSensorType.RightFoot).isLocked = this._param.rightFoot;
                }
            }
        }

        private Vector3 CalculateWorldModelDifference(RichIMUSensor sensor)
        {
            Vector3 dif = sensor.worldIMUPosition - sensor.ModelIMUPosition;
            return dif;
        }

        /// <summary>
        /// Averages the world-minus-model offsets, over all sensors when useMultiSensor is set and
        /// over the two feet otherwise. Adding the current hip position gives the hip position the
        /// sensors imply. Example: feet offsets of +0.02 and +0.04 in Y move the hip target up by
        /// 0.03.
        /// </summary>
        private Vector3 SensorsWeightSumUnaligned()
        {
            var hipSum = new Vector3(0, 0, 0);

            if (this._param.useMultiSensor)
            {
                var amount = 0;
                foreach (RichIMUSensor sensor in sensors)
                {
                    hipSum += this.CalculateWorldModelDifference(sensor);
                    amount++;
                }
                hipSum /= amount;
            }
            else
            {
                RichIMUSensor leftFootSensor = this.GetRichSensor(SmartsuitMCUSensorType.LeftFoot);
                hipSum = leftFootSensor.worldIMUPosition - leftFootSensor.ModelIMUPosition;

                RichIMUSensor rightFootSensor = this.GetRichSensor(SmartsuitMCUSensorType.RightFoot);
                hipSum += rightFootSensor.worldIMUPosition - rightFootSensor.ModelIMUPosition;

                var amount = 2;
                hipSum /= amount;
            }
            hipSum += this.hipTransform.position;
            return hipSum;
        }

        /// <summary>
        /// When the sensors are trusted, velocity is the step from centerOfGravity to hipSum +
        /// cogOffset over dt. If centerOfGravity equals bodyPosition + cogOffset, the locked-foot
        /// branch lands exactly on hipSum. Without trust, only the stored velocity and gravity move
        /// the body.
        /// </summary>
        private void DetermineNewBodyPosition(Vector3 hipSum, float deltaTime, bool trustSensors = true)
        {
            var previousVelocity = this.bodyVelocity;

            if (trustSensors)
            {
                Vector3 vel = (hipSum + this._param.cogOffset - this.centerOfGravity) / deltaTime;
                this.bodyVelocity = vel;

                // With both feet free, the measured velocity is blended with a gravity prediction:
                // with dt 0.01 it is 99% measured. The position moves only dt (1%) of the way from
                // the ballistic point toward hipSum.
                if (!GetRichSensor(SmartsuitMCUSensorType.LeftFoot).isLocked && !GetRichSensor(SmartsuitMCUSensorType.RightFoot).isLocked)
                {
                    Vector3 predictedVelocity = previousVelocity;
                    predictedVelocity.Y -= deltaTime * Helper.Physics.G;

                    this.bodyVelocity = Vector3.Lerp(predictedVelocity, this.bodyVelocity, 1 - deltaTime);
                    this.bodyPosition = Vector3.Lerp(this.centerOfGravity + (this.bodyVelocity * deltaTime) - this._param.cogOffset, hipSum, deltaTime);
                }
                else
                {
                    this.bodyPosition += this.bodyVelocity * deltaTime;
                }
            }
            else
            {
                this.bodyVelocity = new Vector3(this.bodyVelocity.X, this.bodyVelocity.Y - (deltaTime * deltaTime * Helper.Physics.G), this.bodyVelocity.Z);
                this.bodyPosition += this.bodyVelocity * deltaTime;
            }

            this.bodyAcceleration = (this.bodyVelocity - previousVelocity) / (float)Math.Sqrt(deltaTime);

            // If IsVectorValid rejects the result, the body state is reset and the method returns
            // without moving the hip or updating centerOfGravity.
            if (!this.ValidateBodyPosition())
            {
                return;
            }

            // Writing the hip moves the whole posed model, and therefore every ModelIMUPosition.
            this.hipTransform.position = this.bodyPosition;

            this.centerOfGravity = this.bodyPosition + this._param.cogOffset;
        }

        private void AdaptSensorsToModelPosition()
        {
            foreach (RichIMUSensor sensor in sensors)
            {
                sensor.UpdateModelData();
            }
        }

        /// <summary>
        /// Zeroes body and sensor motion but keeps all positions.
        /// </summary>
        private void Stop()
        {
            this.bodyAcceleration = Vector3.Zero;
            this.bodyVelocity = Vector3.Zero;
            foreach (RichIMUSensor richSensor in sensors)
            {
                richSensor.Stop();
            }
        }

        /// <summary>
        /// Damps each sensor toward its linked neighbours and the tracker, snaps locked feet to the
        /// ground height, and then limits three sensor pairs to their model spacing.
        /// </summary>
        private void LinkDampSensors(float deltaTime)
        {
            this._vpWeight = Mathf.Clamp01(this._vpWeight + deltaTime);

            if(!this.IsTrackerAttached)
            {
                this._vpWeight = 0;
            }

            // All adjustments are computed from one unchanged snapshot before any sensor moves, so
            // the result does not depend on the order of the sensors.
            Span<Vector3> positionAdjustments = stackalloc Vector3[sensors.Count];

            this.ComputePositionAdjustmentsForDamping(positionAdjustments);

            for (var i = 0; i < sensors.Count; i++)
            {
                RichIMUSensor richSensor = sensors[i];

                if (SmartsuitMCUSensorTypeHelper.IsFoot(richSensor.sensorType))
                {
                    // A locked foot is pinned only while the lowest sensor is a foot. Its velocity
                    // takes the contact velocity, and its height is rebuilt from the
                    // contact-corrected height.
                    if (richSensor.isLocked && SmartsuitMCUSensorTypeHelper.IsFoot(this.lowestSensor.sensorType))
                    {
                        richSensor.worldIMUVelocity = richSensor.monkeyModel.velocity;

                        var finalHeight = richSensor.worldIMUPosition.Y - richSensor.monkeyModel.position.Y;

                        if (this._param.snapSpacing > 0)
                        {
                            // Snaps to the nearest multiple of snapSpacing. Example: spacing 0.05
                            // and height 0.12 gives round(2.4) = 2, so the height becomes 0.10.
                            finalHeight = Mathf.RoundToInt(finalHeight / this._param.snapSpacing) * this._param.snapSpacing;
                        }

                        if (this._param.snapLocking)
                        {
                            richSensor.worldIMUPosition.Y = ((finalHeight + richSensor.monkeyModel.position.Y));
                        }
                        else
                        {
                            // Without snapLocking the height eases toward the snapped value at
                            // 10·dt per frame, which is 20% when dt is 0.02.
                            richSensor.worldIMUPosition.Y = Mathf.Lerp(richSensor.worldIMUPosition.Y, finalHeight + richSensor.monkeyModel.position.Y, 10 * deltaTime);
                        }
                    }
                    else
                    {
                        //correct by y only because velocity is messed up.
                        richSensor.worldIMUVelocity.Y = Mathf.Lerp(richSensor.worldIMUVelocity.Y, richSensor.modelVelocity.Y, deltaTime);

                        richSensor.worldIMUPosition.Y -= positionAdjustments[i].Y;
                    }
                }
                else
                {
                    // Non-foot sensors take the full vector correction, and their velocity moves
                    // toward the model velocity at 10·dt per frame.
                    richSensor.worldIMUVelocity = Vector3.Lerp(richSensor.worldIMUVelocity, richSensor.modelVelocity, deltaTime * 10);
                    richSensor.worldIMUPosition -= positionAdjustments[i];
                }
            }

            // The feet are kept within 0.01–0.14 of their model spacing. Each chest sensor then
            // drags only its same-side foot, because slaveB is set.
            this.ConstrainMotionOf(this.GetRichSensor(SmartsuitMCUSensorType.LeftFoot), this.GetRichSensor(SmartsuitMCUSensorType.RightFoot), deltaTime, 0.14f, 0.01f);
            this.ConstrainMotionOf(this.GetRichSensor(SmartsuitMCUSensorType.RightChest), this.GetRichSensor(SmartsuitMCUSensorType.RightFoot), deltaTime, 0.1f, 0.01f, false, true);
            this.ConstrainMotionOf(this.GetRichSensor(SmartsuitMCUSensorType.LeftChest), this.GetRichSensor(SmartsuitMCUSensorType.LeftFoot), deltaTime, 0.1f, 0.01f, false, true);
        }

        /// <summary>
        /// Poses both legs to explicit world targets, the same way the ApplyKinematic path does.
        /// </summary>
        public void ApplyKinematicNow(Vector3 leftFootTarget, Vector3 rightFootTarget)
        {
            this.ApplyKinematics(leftFootTarget, rightFootTarget);
        }

        /// <summary>
        /// Converts both IK positions from parent space to world. Each leg's target is twisted
        /// about the leg by its direction angle, and a reach length is derived from its bend angle.
        /// RePose then places the leg at that distance along the hip-to-target line, aimed at the
        /// twisted point.
        /// </summary>
        public void ApplyKneeDirectionNow(TransformComponent parentSpaceTransform, Vector3 leftIKPosition, Vector3 rightIKPosition, float leftDirectionAngle, float rightDirectionAngle, float leftBendAngle, float rightBendAngle)
        {
            Vector3 leftFootTarget = parentSpaceTransform.TransformPoint(leftIKPosition);
            Vector3 rightFootTarget = parentSpaceTransform.TransformPoint(rightIKPosition);

            var leftTopPos = this.filteredActorKinematic.LeftLeg.upper.position;
            var rightTopPos = this.filteredActorKinematic.RightLeg.upper.position;
            var LTPointTwisted = leftTopPos + KinematicStatic.TwistTarget(this.filteredActorKinematic.LeftLeg, leftFootTarget, leftDirectionAngle);
            var RTPointTwisted = rightTopPos + KinematicStatic.TwistTarget(this.filteredActorKinematic.RightLeg, rightFootTarget, rightDirectionAngle);

            float LTL = KinematicStatic.TargetDistance(this.filteredActorKinematic.LeftLeg, leftBendAngle);
            var LTC = leftTopPos + Vector3.Normalize(leftFootTarget - leftTopPos) * LTL;
            float RTL = KinematicStatic.TargetDistance(this.filteredActorKinematic.RightLeg, rightBendAngle);
            var RTC = rightTopPos + Vector3.Normalize(rightFootTarget - rightTopPos) * RTL;
            KinematicStatic.RePose(this.filteredActorKinematic.LeftLeg, LTC, LTPointTwisted, false, true);
            KinematicStatic.RePose(this.filteredActorKinematic.RightLeg, RTC, RTPointTwisted, false, true);
        }

        /// <summary>
        /// Records the feet as they were before IK, then solves toward the sensor-derived foot
        /// targets.
        /// </summary>
        private void ApplyKinematic()
        {
            this.leftFootPreIKPosition = this.filteredActorKinematic.LeftLeg.end.position;
            this.rightFootPreIKPosition = this.filteredActorKinematic.RightLeg.end.position;

            Vector3 leftFootTarget = this.GetFootIKTarget(SmartsuitMCUSensorType.LeftFoot);
            Vector3 rightFootTarget = this.GetFootIKTarget(SmartsuitMCUSensorType.RightFoot);

            this.ApplyKinematics(leftFootTarget, rightFootTarget);

        }

        private void ApplyKinematics(Vector3 leftFootTarget, Vector3 rightFootTarget)
        {
            // The pole direction runs from the hip to the midpoint of the two targets. When it
            // cannot be normalised, both legs are left unposed.
            Vector3 direction = (leftFootTarget + rightFootTarget) * 0.5f - hipTransform.position;

            if (!direction.NormalizeSafe())
                return;

            if (this._param.useSoftIK)
            {
                KinematicStatic.Pose(this.filteredActorKinematic.LeftLeg, leftFootTarget);
                KinematicStatic.Pose(this.filteredActorKinematic.RightLeg, rightFootTarget);
            }
            else
            {
                KinematicStatic.Pose(this.filteredActorKinematic.LeftLeg, leftFootTarget, direction);
                KinematicStatic.Pose(this.filteredActorKinematic.RightLeg, rightFootTarget, direction);
            }
        }

        public void GetLegTwistAngles(out float leftTwist, out float rightTwist)
        {
            leftTwist = KinematicStatic.TwistAngle(this.filteredActorKinematic.LeftLeg);
            rightTwist = KinematicStatic.TwistAngle(this.filteredActorKinematic.RightLeg);
        }

        /// <summary>
        /// Adds the model offset from the IMU to the bone origin onto the world IMU estimate.
        /// Example: a bone 0.1 below its IMU on the model gives a target 0.1 below the world IMU.
        /// </summary>
        public Vector3 GetFootIKTarget(SmartsuitMCUSensorType sensorType)
        {
            RichIMUSensor sensor = this.GetRichSensor(sensorType);
            TransformComponent transform = this.HumanoidComponent.GetBoneEntity(sensor.humanBodyBone).transform;

            return sensor.worldIMUPosition + (transform.position - sensor.ModelIMUPosition);
        }

        /// <summary>
        /// For each sensor A the adjustment is the weighted mean, over its links, of A's
        /// world-model difference minus the linked sensor's. The caller subtracts it. Example: A
        /// off by 0.04, one link off by 0 with weight 1, gives 0.04, which puts A back in model
        /// spacing with that link.
        /// </summary>
        private void ComputePositionAdjustmentsForDamping(Span<Vector3> positionAdjustments)
        {
            for (int i = 0, sensorsCount = sensors.Count; i < sensorsCount; i++)
            {
                RichIMUSensor sensorA = sensors[i];
                Vector3 totalCorrection = Vector3.Zero;
                float weightsSum = 0.0f;

                TransformComponent sensorATransform = this.HumanoidComponent.GetBoneEntity(sensorA.humanBodyBone).transform;
                Vector3 sensorAModelIMUPosition = sensorA.ModelIMUPosition;
                Vector3 sensorAWorldModelDif = sensorA.worldIMUPosition - sensorAModelIMUPosition;

                for (var k = 0; k < sensorA.connectedSensors.Length; k++)
                {
                    RichIMUSensor sensorB = this.GetRichSensor(sensorA.connectedSensors[k]);
                    // Links whose bone has no entity add neither correction nor weight.
                    TransformComponent sensorBTransform = this.HumanoidComponent.GetBoneEntity(sensorB.humanBodyBone)?.transform;
                    if (sensorBTransform == null)
                    {
                        continue;
                    }


                    Vector3 sensorBModelIMUPosition = sensorB.ModelIMUPosition;
                    Vector3 sensorBWorldModelDif = sensorB.worldIMUPosition - sensorBModelIMUPosition;

                    // Dampening between PARENT and CHILD, if parent is moving up, but child is stuck, 
                    // lower parent or raise child up depending on parent/child link weight
                    Vector3 sensorWorldModelDif = sensorAWorldModelDif - sensorBWorldModelDif;

                    float sensorWeight = this.WeightOfSensor(sensorA.sensorType, sensorB.sensorType);

                    if (IsTrackerAttached)
                    {
                        // With a tracker, each link weight is moved a third of the way toward 0.5:
                        // 0 becomes 1/6 and 1 becomes 5/6.
                        sensorWeight = Mathf.LerpUnclamped(sensorWeight, 0.5f, 1f / 3f);
                    }

                    totalCorrection += sensorWorldModelDif * sensorWeight;

                    weightsSum += sensorWeight;
                }

                // On the tracker's bone, the target is the tracker position shifted by the model's
                // bone-to-IMU offset. Its vertical part is removed when snapSpacing ≥ 100 and
                // scaled by TrackerLevelConfidence otherwise. The weight is
                // _vpWeight·3·confidence, so at full ramp and confidence it is 3, against at most
                // 1 per link.
                if (this._param.trackerAttachedToBone == sensorA.humanBodyBone)
                {
                    Vector3 vAIMUPos = sensorA.ModelIMUPosition;
                    Vector3 vAIMUPosFix = this.HumanoidComponent.GetBoneEntity(sensorA.humanBodyBone).transform.position;
                    Vector3 modelIMUPosDif = vAIMUPos - vAIMUPosFix;

                    Vector3 correctedTrackerPos = _param.trackerBonePosition + modelIMUPosDif;
                    Vector3 sensorWorldModelDif = sensorA.worldIMUPosition - correctedTrackerPos;

                    if (_param.snapSpacing >= DISABLED_SNAPSPACING_STEP_HEIGHT)
                        sensorWorldModelDif.Y = 0;
                    else
                    {
                        sensorWorldModelDif.Y *= _param.TrackerLevelConfidence;
                    }

                    float sensorWeight = this._vpWeight * 3 * this._param.TrackerConfidence;

                    totalCorrection += sensorWorldModelDif * sensorWeight;

                    weightsSum += sensorWeight;
                }

                // A sensor whose links and tracker term contribute no weight is not adjusted.
                if (weightsSum > 0)
                {
                    positionAdjustments[i] = totalCorrection / weightsSum;
                }
                else
                {
                    positionAdjustments[i] = Vector3.Zero;
                }
            }
        }

        /// <summary>
        /// Gives the pull that the connected sensor's offset has on this sensor. On a shared
        /// branch, with both link indices above 0, it is 0 or 1 depending on which sensor is
        /// further along, with the direction reversed between lower and upper body. Symmetric torso
        /// pairs get 0.5, heads 1, and everything else 0.5.
        /// </summary>
        private float WeightOfSensor(SmartsuitMCUSensorType sensorType, SmartsuitMCUSensorType connectedSensorType)
        {
            int trueIndex = SmartsuitMCUSensorTypeHelper.GetLink(sensorType);
            int inputIndex = SmartsuitMCUSensorTypeHelper.GetLink(connectedSensorType);

            // When the chosen lowest sensor is not a foot, torso links fall back to 0.5 instead of
            // favouring upper sensors.
            var lowerThisStepIsHigher = !SmartsuitMCUSensorTypeHelper.IsFoot(this.lowestSensor.sensorType);

            // if on the same branch propagate weight truning towards or away from fixed bone
            if (SmartsuitMCUSensorTypeHelper.GetBranch(sensorType) == SmartsuitMCUSensorTypeHelper.GetBranch(connectedSensorType) && trueIndex > 0 && inputIndex > 0)
            {
                if (SmartsuitMCUSensorTypeHelper.IsLowerBody(sensorType))
                {
                    return trueIndex > inputIndex ? 0.0f : 1.0f;
                }
                else
                {
                    return trueIndex < inputIndex ? 0.0f : 1.0f;
                }

            }
            // if both torso sensors

            if (SmartsuitMCUSensorTypeHelper.IsTorso(sensorType) && SmartsuitMCUSensorTypeHelper.IsTorso(connectedSensorType))
            {
                if (trueIndex == inputIndex && SmartsuitMCUSensorTypeHelper.IsLowerBody(sensorType) == SmartsuitMCUSensorTypeHelper.IsLowerBody(connectedSensorType)) // if they are symmetrical
                {
                    return 0.5f;
                }
                else if (lowerThisStepIsHigher) // if there is something fixed that is not foot, that means its hips
                {
                    return 0.5f;
                }

                return SmartsuitMCUSensorTypeHelper.IsUpperBody(sensorType) ? 1f : 0;
            }

            if (SmartsuitMCUSensorTypeHelper.IsHead(sensorType))
            {
                return 1;
            }

            return 0.5f;
        }

        /// <summary>
        /// positionDif is how far the world separation of the pair has drifted from their model
        /// separation; drift at or below minimum is ignored. Example for the feet: drift 0.05
        /// becomes 0.04·dt, while drift 0.20 becomes 0.19 and is passed to ClampMagnitude with a
        /// limit of 0.20 − 0.14 = 0.06.
        /// </summary>
        private void ConstrainMotionOf(RichIMUSensor sensorA, RichIMUSensor sensorB, float deltaTime, float maximum = 0.15f, float minimum = 0f, bool IgnoreLocks = false, bool slaveB = false)
        {
            Vector3 modelPositionDif = sensorA.modelPosition - sensorB.modelPosition;
            Vector3 worldPositionDif = sensorA.worldIMUPosition - sensorB.worldIMUPosition;
            Vector3 positionDif = (modelPositionDif - worldPositionDif);

            float magnitude = positionDif.Magnitude();

            if (magnitude <= minimum)
            {
                return;
            }

            if (minimum > 0)
            {
                positionDif -= Vector3.Normalize(positionDif) * minimum;
            }

            if (magnitude < maximum)
            {
                positionDif *= deltaTime;
            }
            else
            {
                positionDif = positionDif.ClampMagnitude(magnitude - maximum);
            }

            // Adding to A and subtracting from B both move the world separation toward the model
            // separation. A locked sensor stays put while its partner is free; when both share a
            // lock state, each moves half the amount.
            if (slaveB)
            {
                if (sensorB.isLocked) positionDif *= 0.1f;
                sensorB.worldIMUPosition -= positionDif;
            }
            else
            {
                if (sensorA.isLocked == sensorB.isLocked)
                {
                    positionDif *= 0.5f;
                }

                if (IgnoreLocks || (!sensorA.isLocked || sensorB.isLocked))
                    sensorA.worldIMUPosition += positionDif;

                if (IgnoreLocks || (sensorA.isLocked || !sensorB.isLocked))
                    sensorB.worldIMUPosition -= positionDif;
            }
        }

        /// <summary>
        /// If IsVectorValid rejects bodyPosition, a warning is logged, the body is placed at UnitY
        /// with zero motion, and the method returns false.
        /// </summary>
        private bool ValidateBodyPosition()
        {
            if (bodyPosition.IsVectorValid() == false)
            {
                this._logger.Warning("BodyPosition is not valid. Stopping current motion.");

                bodyPosition = Vector3.UnitY;
                bodyVelocity = Vector3.Zero;
                bodyAcceleration = Vector3.Zero;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if two sensors share a type.
        /// </summary>
        private void ConstructRichSensorCache()
        {
            Dictionary<SmartsuitMCUSensorType, RichIMUSensor> dict = new Dictionary<SmartsuitMCUSensorType, RichIMUSensor>();
            foreach (RichIMUSensor richSensor in sensors)
            {
                dict.Add(richSensor.sensorType, richSensor);
            }
            this.sensorTypeToRichSensorMap = dict;
        }

        /// <summary>
        /// Chooses the link set by category: head, torso, or limb for everything else.
        /// </summary>
        private void ConstructConnectionLinks()
        {
            foreach (RichIMUSensor richSensor in sensors)
            {
                SmartsuitMCUSensorType currentSensorType = richSensor.sensorType;

                if (currentSensorType == SmartsuitMCUSensorType.Unknown)
                {
                    continue;
                }

                if (SmartsuitMCUSensorTypeHelper.IsHead(currentSensorType))
                {
                    richSensor.connectedSensors = this.GetConnectionLinksForHead(currentSensorType);
                }
                else if (SmartsuitMCUSensorTypeHelper.IsTorso(currentSensorType))
                {
                    richSensor.connectedSensors = this.GetConnectionLinksForTorso(currentSensorType);
                }
                else
                {
                    richSensor.connectedSensors = this.GetConnectionLinksForLimb(currentSensorType);
                }
            }
        }

        /// <summary>
        /// Both shoulders are returned whatever head type is passed.
        /// </summary>
        private SmartsuitMCUSensorType[] GetConnectionLinksForHead(SmartsuitMCUSensorType sensorType)
        {
            return new[]
            {
                 SmartsuitMCUSensorType.LeftShoulder,
                 SmartsuitMCUSensorType.RightShoulder
            };
        }

        /// <summary>
        /// Each chest links to the other chest and its same-side shoulder and hip. Each hip links
        /// to the other hip and its same-side chest and upper leg. Any other torso type throws.
        /// </summary>
        private SmartsuitMCUSensorType[] GetConnectionLinksForTorso(SmartsuitMCUSensorType sensorType)
        {
            switch (sensorType)
            {
                case SmartsuitMCUSensorType.RightChest:
                    return new[]
                    {
                        SmartsuitMCUSensorType.LeftChest,
                        SmartsuitMCUSensorType.RightShoulder,
                        SmartsuitMCUSensorType.RightHip
                    };
                case SmartsuitMCUSensorType.RightHip:
                    return new[]
                    {
                        SmartsuitMCUSensorType.LeftHip,
                        SmartsuitMCUSensorType.RightChest,
                        SmartsuitMCUSensorType.RightUpperLeg
                    };
                case SmartsuitMCUSensorType.LeftHip:
                    return new[]
                    {
                        SmartsuitMCUSensorType.LeftUpperLeg,
                        SmartsuitMCUSensorType.LeftChest,
                        SmartsuitMCUSensorType.RightHip
                    };
                case SmartsuitMCUSensorType.LeftChest:
                    return new[]
                    {
                        SmartsuitMCUSensorType.LeftHip,
                        SmartsuitMCUSensorType.LeftShoulder,
                        SmartsuitMCUSensorType.RightChest
                    };
                default:
                    throw new Exception(string.Format("Unexpected torso sensor type '{0}'", sensorType));
            }
        }

        /// <summary>
        /// Limb chains rely on adjacent byte values: the parent is the value minus 1 and the child
        /// the value plus 1. A limb whose parent converts to Unknown throws, and a child that
        /// converts to Unknown is left out, as at the end of a chain.
        /// </summary>
        private SmartsuitMCUSensorType[] GetConnectionLinksForLimb(SmartsuitMCUSensorType sensorType)
        {
            byte sensorTypeByte = SmartsuitMCUSensorTypeHelper.ConvertToByte(sensorType);

            SmartsuitMCUSensorType parentType = SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType((byte)(sensorTypeByte - 1));
            SmartsuitMCUSensorType childType = SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType((byte)(sensorTypeByte + 1));

            if (parentType == SmartsuitMCUSensorType.Unknown)
            {
                throw new Exception(string.Format("parentType is unexpectedly Unknown for sensorType '{0}'", sensorType));
            }

            if (childType != SmartsuitMCUSensorType.Unknown)
            {
                return new[] {
                    parentType,
                    childType
                };
            }

            return new[] {
                 parentType
            };
        }

        /// <summary>
        /// currentTime and localTime are assigned through the base type. The two lists are filled
        /// in sensor order and must be read by index in the same order.
        /// </summary>
        [MessagePackObject(true)]
        public class SensorBodyModelRuntimeData : BaseRuntimeData
        {
            public SensorBodyModelRuntimeData()
            {
                sensorsData = new List<RichIMUSensor.RichIMUSensorRuntimeData>();
                monkeyDatas = new List<RichIMUSensor.MonkeyData>();
            }

            public Vector3 bodyPosition;
            public Vector3 bodyVelocity;
            public Vector3 bodyAcceleration;

            public readonly List<RichIMUSensor.RichIMUSensorRuntimeData> sensorsData;
            public readonly List<RichIMUSensor.MonkeyData> monkeyDatas;

            public int lowestSensor { get;set; }
            public BodyModelParam param { get; set; }
            public Vector3 centerOfGravity;
            public float resetCooldownSeconds { get;set; }
            public float vpWeight { get;set; }
            public Vector3 trackerError;

            public Vector3 leftFootPreIKPosition;

            public Vector3 rightFootPreIKPosition;

            public Vector3 hipsPosition;
            public Quaternion hipsRotation;
        }


        /// <summary>
        /// lowestSensor is stored as its list index; FindIndex returns −1 when it is null. Only
        /// some parameters are kept, so after a restore applyKinematic, useSoftIK, useMultiSensor,
        /// deltaTime and the tracker confidences stay false or zero until the next Update copies
        /// fresh input.
        /// </summary>
        public SensorBodyModelRuntimeData StoreRuntimeState(Time actionLocalTime)
        {
            SensorBodyModelRuntimeData runtimeData = new SensorBodyModelRuntimeData()
            {
                bodyPosition = this.bodyPosition,
                bodyVelocity = this.bodyVelocity,
                bodyAcceleration = this.bodyAcceleration,
                currentTime = this.currentTime,
                localTime = (float)actionLocalTime,
                lowestSensor = this.sensors.FindIndex(e => e == this.lowestSensor),
                param = new BodyModelParam()
                {
                    leftFoot = _param.leftFoot,
                    rightFoot = _param.rightFoot,
                    useKeys = _param.useKeys,
                    snapLocking = _param.snapLocking,
                    snapSpacing = _param.snapSpacing,
                    trackerBonePosition = _param.trackerBonePosition,
                    trackerBoneRotation = _param.trackerBoneRotation,
                    trackerAttachedToBone = _param.trackerAttachedToBone,
                    cogOffset = _param.cogOffset
                },
                centerOfGravity = this.centerOfGravity,
                resetCooldownSeconds = this.resetCooldownSeconds,
                vpWeight = _vpWeight,
                trackerError = this.TrackerError,
                leftFootPreIKPosition = this.leftFootPreIKPosition,
                rightFootPreIKPosition = this.rightFootPreIKPosition,
                hipsPosition = this.hipTransform.localPosition,
                hipsRotation = this.hipTransform.localRotation,
            };

            foreach (RichIMUSensor richSensor in sensors)
            {
                runtimeData.sensorsData.Add(new RichIMUSensor.RichIMUSensorRuntimeData()
                {
                    modelPosition = richSensor.modelPosition,
                    modelVelocity = richSensor.modelVelocity,
                    modelAcceleration = richSensor.modelAcceleration,

                    worldIMUPosition = richSensor.worldIMUPosition,
                    worldIMUVelocity = richSensor.worldIMUVelocity,
                    worldIMUAcceleration = richSensor.worldIMUAcceleration,

                    worldIMURotationVelocity = richSensor.worldIMURotationVelocity,
                    worldIMURotationAcceleration = richSensor.worldIMURotationAcceleration,
                    previousIMUWorldRotation = richSensor.previousIMUWorldRotation
                });

                // The contact model is cloned so the snapshot does not change with the live
                // sensor.
                runtimeData.monkeyDatas.Add(richSensor.monkeyModel.Clone());
            }

            return runtimeData;
        }

        /// <summary>
        /// Ignores null data or data whose sensor count differs from this model's. monkeyDatas is
        /// read at the same indices as sensorsData.
        /// </summary>
        public void RestoreRuntimeState(SensorBodyModelRuntimeData runtimeData)
        {
            if (runtimeData == null || runtimeData.sensorsData.Count != sensors.Count)
            {
                return;
            }

            this.bodyPosition = runtimeData.bodyPosition;

            for (var i = 0; i < this.sensors.Count; i++)
            {
                this.sensors[i].RetrieveModelData(runtimeData.sensorsData[i], runtimeData.monkeyDatas[i]);
            }

            this.bodyVelocity = runtimeData.bodyVelocity;
            this.bodyAcceleration = runtimeData.bodyAcceleration;

            this.currentTime = runtimeData.currentTime;

            // A stored index of −1 restores a null lowest sensor.
            this.lowestSensor = runtimeData.lowestSensor >= 0 ? sensors[runtimeData.lowestSensor] : null;

            this._param.CopyFrom(runtimeData.param);

            this.centerOfGravity = runtimeData.centerOfGravity;
            this.resetCooldownSeconds = runtimeData.resetCooldownSeconds;
            _vpWeight = runtimeData.vpWeight;
            this.TrackerError = runtimeData.trackerError;


            this.leftFootPreIKPosition = runtimeData.leftFootPreIKPosition;
            this.rightFootPreIKPosition = runtimeData.rightFootPreIKPosition;

            // The hip's local transform is restored last. Moving it updates the posed model, so
            // ModelIMUPosition matches the restored body again.
            hipTransform.SetLocalPosition(runtimeData.hipsPosition);
            hipTransform.SetLocalRotation(runtimeData.hipsRotation);
        }
    }
}
