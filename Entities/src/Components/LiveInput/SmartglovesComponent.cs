/*
 * Represents one smart glove sensor hub: it tracks handedness, hand width and calibration, and
 * reports on an optional CoilPro electromagnetic tracker. The world supplies the CoilPro, while
 * the glove's sensor with ID 7, the arm-in-world sensor, supplies its position, EMF residual,
 * trust and saturation state. SyncSensorTransforms first updates every sensor transform and then,
 * when that sensor is online, shifts and rotates the hand sensor by the offset between the EMF arm
 * sensor and the IMU arm sensor. RebuildHierarchyForEMF parents the finger sensors under the hand
 * sensor once, until ResetHierarchyForEMF clears its flag. Calibration needs SetCalibrationPose
 * before CalculateCalibration, because the calibration object is created on the first pose.
 */
using System;
using EntityTypes;
using Entities.Animation.Actions.LiveActions;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.Pipeline;
using Entities.Helper;
using Entities.Abstractions;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Persistence.Notifications;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using static Entities.JalvorixCaptureTools.SensorHub.Smartglove.SmartGlovesNewtonRelations;
using MessagePack;
using Entities.Synchronization;
using EntityMathematics.Extensions;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components.LiveInput
{
    [MessagePackObject]
    public class SmartglovesComponent : SensorHubComponent, ISmartgloveInputDevice, ISynchronizedMemberPathSegment,
        IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// Finger IDs 0 to 4 are contiguous; RebuildHierarchyForEMF loops from THUMB_FINGER_ID to
        /// LITTLE_FINGER_ID and depends on that order.
        /// </summary>
        public const byte THUMB_FINGER_ID = 0,
            INDEX_FINGER_ID = 1,
            MIDDLE_FINGER_ID = 2,
            RING_FINGER_ID = 3,
            LITTLE_FINGER_ID = 4,
            ARM_SENSOR_ID = 5,
            HAND_SENSOR_ID = 6,
            ARM_IN_WORLD_SENSOR_ID = 7;

        public const string ANIMATABLE_KEY = "Smartglove";
        public const string LEFTGLOVE_ANIMATABLE = "*LeftGlove*";
        public const string RIGHTLOVE_ANIMATABLE = "*RightGlove*";

        /// <summary>
        /// nameof yields the method's own name, so renaming the method also changes the key that
        /// the Syncable attribute registers.
        /// </summary>
        public const string BACKWARDS_COMPATIBILITY_CREATE_ARMINWORLD_SENSOR = nameof(BackwardsCompatibility_CreateArmInWorldSensor);

        [Key("HandWidth")]
        [AnimationTarget(nameof(HandWidth))]
        [ExposedProperty(name: "Hand Width", isDynamic: false, isReadOnly: false)]
        public float HandWidth = 0;

        [IgnoreMember] public SmartglovesCalibration smartglovesCalibration;
        [IgnoreMember] public override string FriendlyName => "Smartgloves:" + DeviceID;
        [IgnoreMember] public override string animatableKey => ANIMATABLE_KEY;
        [IgnoreMember] internal Trail[] trails;
        [Key("isright")] public bool IsRight { get; private set; }
        /// <summary>
        /// Mirrors x offsets by handedness: +1 for a right glove, -1 for a left one.
        /// </summary>
        [IgnoreMember] internal float sign => IsRight ? 1f : -1f;
        [IgnoreMember]
        private bool _hierarchy_set_for_EMF = false;
        [SerializationConstructor]
        public SmartglovesComponent()
        {
            // The same product ID is assigned again in OnAfterDeserialize and Initialize, so all
            // three places must stay in step.
            ProductID = 1832731038;
        }
        
        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            //backwards compatible solution for the float productID which was serialized as 0
            if (this.ProductID == 0)
            {
                this.ProductID = 1832731038;
            }
        }

        /// <summary>
        /// The component's guid string is its segment, and TotalPath appends it to the entity's
        /// path so synchronized property changes can address this component.
        /// </summary>
        [IgnoreMember] public string PathSegment => guid.ToString();

        [IgnoreMember] public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);

        public bool TryGetAssignedCoilPro(out CoilProComponent coilPro)
        {
            // The CoilPro is looked up from the world rather than from the glove, so every glove
            // in a world shares the same one.
            coilPro = (entity.world as WorldBase).GetCoilPro();
            return coilPro != null;
        }

        public bool TryGetArmSensorInWorld(out MCUSensorComponent sensor) => TryGetMCUComponentForSensorType(
            ARM_IN_WORLD_SENSOR_ID,
            out sensor);

        /// <summary>
        /// An arm-in-world sensor that exists but is marked offline counts as unavailable;
        /// BackwardsCompatibility_CreateArmInWorldSensor creates it offline.
        /// </summary>
        public bool IsCoilProAvailable() => TryGetArmSensorInWorld(out var component) && !component.isOffline;

        /// <summary>
        /// These accessors return 0 or false when there is no arm-in-world sensor, so callers
        /// cannot tell a missing sensor from a zero reading.
        /// </summary>
        public float GetCoilProSensorEmfResidual() =>
            TryGetArmSensorInWorld(out var component) ? component.GetEmfResidual() : 0.0f;

        public float GetCoilProSensorPositionTrust() =>
            TryGetArmSensorInWorld(out var component) ? component.Position_Trust : 0.0f;

        public bool IsCoilProSensorEmfSaturated() =>
            TryGetArmSensorInWorld(out var component) && component.GetEmfSaturated();

        public bool IsCoilProSensorEmfFlipDecided() =>
            TryGetArmSensorInWorld(out var component) && component.IsEmfFlipDecided;

        public bool IsCoilProCalibrationFlipped() =>
            TryGetArmSensorInWorld(out var component) && component.IsCoilCalibrationFlipped;

        internal bool IsCoilProInRange(out bool isTooClose, out bool isTooFarAway, float rangeThresholdModifier = 1f)
        {
            // A modifier outside [0,1] throws before any state is read; smaller values shrink the
            // usable far range.
            if (rangeThresholdModifier < 0f || rangeThresholdModifier > 1f)
                throw new ArgumentException(
                    "rangeThresholdModifier value is invalid, value should be in [0,1] range");
            isTooClose = false;
            isTooFarAway = false;

            if (!TryGetAssignedCoilPro(out var coilPro))
            {
                // Both out flags stay false on this path.
                return true; // if not CoilPro assigned can't determine - return good state
            }

            // With a CoilPro present but no arm sensor, IsCoilProTooClose reports true with
            // distance 0, so this method returns false.
            isTooClose = IsCoilProTooClose(out var distanceToCoilPro);
            // For example, a MaximumRange of 2 and a modifier of 0.5 flag any distance of 1 or
            // more as too far.
            isTooFarAway = distanceToCoilPro >= coilPro.MaximumRange * rangeThresholdModifier;
            return !(isTooClose || isTooFarAway);
        }

        public bool IsCoilProTooClose(out float distanceToCoilPro)
        {
            distanceToCoilPro = 0;
            if (!TryGetAssignedCoilPro(out var coilPro)) return true;
            if (!TryGetArmSensorInWorld(out var sensor)) return true;
            // Distance is the length of the sensor position vector, measured from the origin.
            distanceToCoilPro = sensor.position.Magnitude();
            // Being near the sensor is not enough: the EMF must also be saturated. With a
            // MinimumRange of 0.2, the limit is 0.22.
            return IsCoilProSensorEmfSaturated() && distanceToCoilPro <= coilPro.MinimumRange * 1.1f;
        }

        public bool TryGetEMFCovariancePositionTransform(out System.Numerics.Matrix4x4 positionTransform)
        {
            if (!TryGetArmSensorInWorld(out var sensor))
            {
                positionTransform = default;
                return false;
            }

            SmartGlovesNewtonRelations.GetEMFPositionAndRotation(
                sensor,
                out var pos,
                out var rot);
            var covariance = sensor.covariance_position;
            // The scaled matrix supplies the 3x3 block, and the EMF position supplies the
            // translation.
            var positionCovarianceMatrix = covariance.Eigen() * 4f;
            // The Matrix4x4 constructor takes values row by row, so pos lands in M14, M24 and M34
            // (the last column), not in the M41 to M43 translation row. The second and third rows
            // of the scaled matrix are swapped and some of their entries negated.
            positionTransform = new System.Numerics.Matrix4x4(
                positionCovarianceMatrix.M11,
                -positionCovarianceMatrix.M12,
                -positionCovarianceMatrix.M13,
                pos.X,
                positionCovarianceMatrix.M31,
                -positionCovarianceMatrix.M32,
                -positionCovarianceMatrix.M33,
                pos.Y,
                -positionCovarianceMatrix.M21,
                positionCovarianceMatrix.M22,
                positionCovarianceMatrix.M23,
                pos.Z,
                0, 0, 0, 1);
            return true;
        }

        internal override void Initialize(string userDeviceID, uint wifiAPIVersion, uint hubStatus)
        {
            ProductID = 1832731038;
            base.Initialize(userDeviceID, wifiAPIVersion, hubStatus);

            // Handedness comes from the lowest HubStatus bit after the base call: bit clear means
            // right. For example, HubStatus 4 gives right and 5 gives left.
            IsRight = (HubStatus & 1) != 1;
        }

        internal override void LateInitialize(uint hubStatus)
        {
            base.LateInitialize(hubStatus);

            // Recomputed here because the base late-initialize receives a new hub status.
            IsRight = (HubStatus & 1) != 1;
        }

        internal void ResetHierarchyForEMF()
        {
            _hierarchy_set_for_EMF = false;
        }

        internal void RebuildHierarchyForEMF()
        {
            // already set.
            if (_hierarchy_set_for_EMF)
            {
                return;
            }

            // not all sensors are uploaded yet.
            if (GetSensorCount() - 1 < HAND_SENSOR_ID)
            {
                return;
            }

            if (TryGetMCUComponentForSensorType(
                    HAND_SENSOR_ID,
                    out MCUSensorComponent handSensor))
            {
                // Puts the hand sensor's root entity back at the local origin before the fingers
                // are attached.
                handSensor.entity.root.transform.localPosition =
                    System.Numerics.Vector3.Zero;
                var rawOrientation = handSensor.GetRawForwardDirection();
                // Only the Y component of the raw forward direction is overwritten; X and Z keep
                // their current values.
                rawOrientation.Y = 180f;
                handSensor.SetRawForwardDirection(rawOrientation);
                for (byte i = THUMB_FINGER_ID;
                     i <= LITTLE_FINGER_ID;
                     i++)
                {
                    
                    if (TryGetMCUComponentForSensorType(
                            i,
                            out MCUSensorComponent component))
                    {
                        // Each finger sensor that is found becomes a child of the hand sensor
                        // entity; missing fingers are skipped without failing.
                        component.entity.SetParent(
                            handSensor.entity,
                            true);
                    }
                }
            }

            // no more updates needed.
            _hierarchy_set_for_EMF = true;
        }

        public void SetCalibrationPose(SmartglovesCalibrationPose pose)
        {
            if (smartglovesCalibration == null)
            {
                // Created lazily, so CalculateCalibration fails with a logged error unless a pose
                // has been set first.
                smartglovesCalibration = new SmartglovesCalibration(this);
            }
            smartglovesCalibration.SetCalibrationPose(pose);
        }

        public void CalculateCalibration(NewtonComponent newtonComponent)
        {
            // Any missing input, or a calibration that is not ready, logs an error and returns
            // without changing offsets.
            if (newtonComponent == null || smartglovesCalibration == null || smartglovesCalibration.GetReady() == false)
            {
                NotificationSystem.Log("Failed to Calculate Calibration for Smartgloves",
                    NotificationType.Error);
                return;
            }

            var armature = newtonComponent.humanoidComponent;

            smartglovesCalibration
                .EstimateOriginsAndUpdateOffsets(smartgloves: this, humanoid: armature);
        }

        public void SyncSensorTransforms()
        {
            // Walks sensor type IDs from count-1 down to 0. IDs with no sensor are skipped, and
            // each sensor found is marked as a smartglove before it syncs.
            for(int i=GetSensorCount()-1; i>=0; i--)
            {
                MCUSensorComponent component = GetMCUComponentForSensorType((byte)i);
                if (component != null)
                {
                    component.isSmartglove = true;
                    component.SyncTransform();
                }
            }
            // The EMF correction below reads the freshly synced transforms, so it has to run after
            // the loop.
            if (!IsCoilProAvailable()) return;
            // set hierarchy needed for distortion correction calculations of all smartglove sensors.
            if (TryGetMCUComponentForSensorType(
                    ARM_IN_WORLD_SENSOR_ID,
                    out MCUSensorComponent armSensor) &&
                TryGetMCUComponentForSensorType(
                    ARM_SENSOR_ID,
                    out MCUSensorComponent imuArmSensor) &&
                TryGetMCUComponentForSensorType(
                    HAND_SENSOR_ID,
                    out MCUSensorComponent handSensor))
            {
                var emfSensorTransform = armSensor.entity.transform;
                var imuArmSensorTransform = imuArmSensor.entity.transform;
                var handSensorTransform = handSensor.entity.transform;

                // correct for hand
                var diffQuat = emfSensorTransform.rotation *
                               System.Numerics.Quaternion.Inverse(imuArmSensorTransform.rotation);
                handSensorTransform.rotation = diffQuat * handSensorTransform.rotation;
                var diffPos = (emfSensorTransform.position - imuArmSensorTransform.position);
                // The hand takes the same translation offset that separates the EMF arm sensor
                // from the IMU arm sensor.
                handSensorTransform.position += diffPos;
            }
        }

        public override BaseLiveAction CreateNewLiveAction(
            LiveInputFrameBuffer sensorHubFrameBuffer)
        {
            Entity baseEntity = entity;
            AnimatableComponent animatable = baseEntity.GetComponent<AnimatableComponent>();

            SmartgloveLiveAction sla = new SmartgloveLiveAction(
                name: baseEntity.name,
                deviceID: DeviceID)
            {
                liveTargetReference =
                {
                    component = animatable
                }
            };
            sla.AddReference(
                animatableKey,
                animatable);
            sla.liveTargetReferenceKey = animatableKey;
            sla.InitializeConstraints(
                myReferenceKey: animatableKey,
                inputDevice: this);
            // CoilPro availability is captured when the action is created, after constraints are
            // initialized.
            sla.InitializeCoilProAvailability(this);

            return sla;
        }

        public override void Copy(EntityComponent otherComponent)
        {
            base.Copy(otherComponent);
            if (otherComponent is SmartglovesComponent smartgloveComponent)
            {
                // Besides what the base class copies, only handedness is copied; calibration and
                // hand width are not.
                IsRight = smartgloveComponent.IsRight;
            }
        }

        [Syncable(BACKWARDS_COMPATIBILITY_CREATE_ARMINWORLD_SENSOR)]
        public void BackwardsCompatibility_CreateArmInWorldSensor()
        {
            // create MCU transform
            MCUSensorComponent imuInWorldComponent = new MCUSensorComponent();
            // Uses ID 7, so TryGetArmSensorInWorld finds this sensor afterwards.
            imuInWorldComponent.byteAddr = SmartglovesComponent.ARM_IN_WORLD_SENSOR_ID; // give a sensor address unlikely to be used.
            imuInWorldComponent.isSmartglove = true;
            imuInWorldComponent.positionOffset =
                SmartGlovesNewtonRelations.GetDefaultPositionOffset(
                    imuInWorldComponent.byteAddr,
                    IsRight);
            imuInWorldComponent.isOffline = true; //armInWorld component should be always offline;
            // The new entity is named after the sensor's hex form and parented to this glove's
            // entity.
            Entity e2 = EntityFactory.CreateEntityWithTransform(name: imuInWorldComponent.GetHex());
            e2.AddComponent(imuInWorldComponent);
            e2.SetParent(entity, false);
            // The x offset is 7 / 10 * sign: 0.7 for a right glove and -0.7 for a left one, with y
            // fixed at 1.
            e2.transform.SetLocalPosition(
                 new System.Numerics.Vector3(
                     ((float)imuInWorldComponent.byteAddr) / 10.0f * sign,
                     1.0f,
                     0.0f));
            // Refreshes the sensor lists so lookups by type include the new sensor.
            this.RefreshSensorComponents();
        }
    }
}
