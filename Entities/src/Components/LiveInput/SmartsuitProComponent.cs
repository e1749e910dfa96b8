/*
 * Represents a full-body Smartsuit Pro sensor hub: it tracks hardware generation and boost mode,
 * and derives a shared forward direction from its sensors. ComputeIMUForwardDirection averages the
 * orientation differences between left/right sensor pairs under the hub's thread lock.
 * EstimateIMUForwardDirection writes the result to every sensor as its raw forward direction and
 * clears all forward corrections. ApplyForwardDirectionCorrection later pushes the user-set
 * correction to each sensor. The enum-typed lookups wrap the byte-keyed base methods, and
 * CopyCalibrationValuesFrom copies offsets between suits by matching sensor types.
 */
using System;
using System.Collections.Generic;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using MessagePack;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;
using Entities.Persistence.Notifications;
using Entities.JalvorixCaptureTools.SensorHub;

namespace Entities.Components.LiveInput
{
    [MessagePackObject]
    public class SmartsuitProComponent : SensorHubComponent, IInputSyncable,
        ISmartsuitProInputDevice, IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// Raised only from SetIsInBoostMode, carrying the new boost state.
        /// </summary>
        public event EventHandler<bool> onBoostModeUpdated;
        public const string ANIMATABLE_KEY = "SmartSuitPro";
        /// <summary>
        /// Always false for this device.
        /// </summary>
        [IgnoreMember] public bool IsGloveReadySuit => false;
        
        [Key("isSmartsuitPro2")]
        public bool IsSmartsuitPro2 { get; private set; } = false;

        /// <summary>
        /// Boost mode doubles the reported rate from 100 to 200.
        /// </summary>
        public double GetHardwareRate() => isInBoostMode ? 200d : 100d;

        [IgnoreMember] public override string FriendlyName => "Smartsuit Pro:" + DeviceID;
        [IgnoreMember] public override string animatableKey => ANIMATABLE_KEY;

        [IgnoreMember] [AnimationTarget]
        [ExposedProperty(name: "Forward Direction Correction", isDynamic: false, isReadOnly: false)]
        public float ForwardDirectionCorrection { get; set; } = 0f;

        /// <summary>
        /// Not serialized, so boost mode resets to false on load; the setter is private, so changes
        /// must go through SetIsInBoostMode.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty(name: "Is In Boost Mode", isDynamic: false, isReadOnly: false)]
        public bool isInBoostMode { get; private set; } = false;

        [IgnoreMember]
        private readonly SmartsuitMCUSensorType[] addr_list_for_imuforward = new[]
        {
            SmartsuitMCUSensorType.LeftHip,
            SmartsuitMCUSensorType.RightHip,
            SmartsuitMCUSensorType.LeftUpperLeg,
            SmartsuitMCUSensorType.RightUpperLeg,
            SmartsuitMCUSensorType.LeftLowerLeg,
            SmartsuitMCUSensorType.RightLowerLeg,
            SmartsuitMCUSensorType.LeftFoot,
            SmartsuitMCUSensorType.RightFoot,
            SmartsuitMCUSensorType.LeftChest,
            SmartsuitMCUSensorType.RightChest,
            SmartsuitMCUSensorType.LeftShoulder,
            SmartsuitMCUSensorType.RightShoulder,
            SmartsuitMCUSensorType.LeftUpperArm,
            SmartsuitMCUSensorType.RightUpperArm,
            SmartsuitMCUSensorType.LeftLowerArm,
            SmartsuitMCUSensorType.RightLowerArm,
            SmartsuitMCUSensorType.LeftHand,
            SmartsuitMCUSensorType.RightHand
        };

        [SerializationConstructor]
        public SmartsuitProComponent()
        {
            ProductID = -1663953704;
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            //backwards compatible solution for the float productID which was serialized as 0
            if (this.ProductID == 0)
            {
                // The same product ID the constructor assigns, so loaded and newly created suits
                // carry the same value.
                this.ProductID = -1663953704;
            }
        }

        public void SetIsInBoostMode(bool value)
        {
            this.isInBoostMode = value;
            // The handler fires even when the value is unchanged.
            this.onBoostModeUpdated?.Invoke(this, this.isInBoostMode);
        }

        public void SetIsSmartsuitPro2(bool value)
        {
            this.IsSmartsuitPro2 = value;
        }

        public void EstimateIMUForwardDirection()
        {
            Quaternion SiPForwardDirection = ComputeIMUForwardDirection();
            // Every sensor receives the same Euler-angle forward direction.
            Vector3 SiPForwardDirection_euler = SiPForwardDirection.ToEuler();

            // Clearing the correction here and on each sensor means estimation always starts from
            // zero; a correction is applied afresh later.
            ForwardDirectionCorrection = 0f;

            foreach (MCUSensorComponent sensor in this.GetAllMCUComponents())
            {
                sensor.SetRawForwardDirection(SiPForwardDirection_euler);
                sensor.SetForwardDirectionCorrection(0f);
            }
        }

        internal void ApplyForwardDirectionCorrection()
        {
            // Read once so that every sensor receives the same value in this pass.
            float correction = ForwardDirectionCorrection;

            foreach (MCUSensorComponent sensor in this.GetAllMCUComponents())
            {
                sensor.SetForwardDirectionCorrection(correction);
            }
        }

        private Quaternion ComputeIMUForwardDirection()
        {
            // The sensor lookups run under threadLock, so they do not see the sensor set change
            // partway through.
            lock (this.threadLock)
            {
                if (this.GetSensorCount() > 0)
                {
                    Vector3 nonRotatedForwardSum = Vector3.Zero;

                    // use pairwise difference of imu rotations to estimate avg forward direction.
                    for (int i=0; i<9; i++)
                    {
                        var address1 = addr_list_for_imuforward[2 * i];
                        var address2 = addr_list_for_imuforward[2 * i + 1];
                        byte addr1 = SmartsuitMCUSensorTypeHelper.ConvertToByte(
                            address1);
                        byte addr2 = SmartsuitMCUSensorTypeHelper.ConvertToByte(
                            address2);
                        MCUSensorComponent component1 = base.GetMCUComponentForSensorType(addr1);
                        MCUSensorComponent component2 = base.GetMCUComponentForSensorType(addr2);
                        // A pair contributes only when both sides are present; if one side is
                        // missing, that whole pair is left out.
                        if (component1 != null && component2 != null)
                        {
                            var quat1 = component1.entityRotation;
                            var quat2 = component2.entityRotation;
                            // Each pair adds the difference of the left and right sensors' rotated
                            // Z axes plus the difference of their rotated Y axes.
                            var oneForward = (quat1.MultiplyWithVector(Vector3.UnitZ) -
                                quat2.MultiplyWithVector(Vector3.UnitZ) +
                                quat1.MultiplyWithVector(Vector3.UnitY) -
                                quat2.MultiplyWithVector(Vector3.UnitY));

                            nonRotatedForwardSum =
                                nonRotatedForwardSum + oneForward;
                        }
                    }

                    // With no usable pairs the sum stays zero. Normalizing is skipped, and the
                    // method ends up returning identity.
                    var nonRotatedForwardDir = nonRotatedForwardSum.Length() > 0
                        ? Vector3.Normalize(nonRotatedForwardSum)
                        : Vector3.Zero;
                    // take the cross product of new avg forward direction with World's up to get right
                    // for the sake of using LookRotation, treat the avgforwarddir as forward and cross as the up.
                    var tempOtherDir = Vector3.Cross(nonRotatedForwardDir, Vector3.UnitY);
                    // now we got both forward and up, turn it into a quaternion
                    return tempOtherDir.Length() > 0
                        ? QuaternionExtensions.LookRotation(
                            Vector3.Normalize(tempOtherDir),
                            Vector3.UnitY)
                        : Quaternion.Identity;
                }
                return Quaternion.Identity;
            }
        }


        [IgnoreMember] internal double[] imuForwardPolynomial { get; set; }

        public MCUSensorComponent GetMCUComponentForSensorType(
            SmartsuitMCUSensorType sensorType) =>
            base.GetMCUComponentForSensorType((byte)sensorType);

        public bool TryGetMCUComponentForSensorType(
            SmartsuitMCUSensorType sensorType,
            out MCUSensorComponent component) =>
            base.TryGetMCUComponentForSensorType((byte)sensorType, out component);

        public bool HasSensorType(SmartsuitMCUSensorType sensorType) =>
            base.HasSensorType((byte)sensorType);

        public IEnumerable<SmartsuitMCUSensorType> GetAvailableSensorTypes() =>
            new List<byte>(base.GetAvailableSensorTypes()).ConvertAll(
                x => x.ConvertToSmartsuitMCUSensorType());

        public override BaseLiveAction CreateNewLiveAction(
            LiveInputFrameBuffer sensorHubFrameBuffer)
        {
            AnimatableComponent animatable = entity.GetComponent<AnimatableComponent>();

            SmartsuitProLiveAction sla =
                new SmartsuitProLiveAction(
                    name: entity.name,
                    deviceID: this.DeviceID,
                    smartsuitProAnimatableComponent: animatable);
            sla.AddReference(
                animatableKey,
                animatable);
            sla.liveTargetReferenceKey = animatableKey;
            // The action is fed the supplied frame buffer right away, before it is returned.
            sla.InputDataReceived(sensorHubFrameBuffer);

            return sla;
        }

        public void CopyCalibrationValuesFrom(SmartsuitProComponent source)
        {
            foreach (MCUSensorComponent mcuSensor in GetAllMCUComponents())
            {
                MCUSensorComponent otherMCUSensor =
                    source.GetMCUComponentForSensorType(mcuSensor.smartsuitSensorType);
                if (otherMCUSensor != null && mcuSensor != null)
                {
                    // Copies calibration offset, position offset and raw forward direction; the
                    // forward direction correction is left unchanged.
                    mcuSensor.calibrationOffset = otherMCUSensor.calibrationOffset;
                    mcuSensor.positionOffset = otherMCUSensor.positionOffset;
                    mcuSensor.SetRawForwardDirection(otherMCUSensor
                        .GetRawForwardDirection());
                }
            }
        }
    }
}
