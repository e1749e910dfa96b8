/*
 * Defines the frames that carry live capture data: a face frame of shape weights plus head and eye
 * rotations, and a sensor-hub frame holding an array of per-sensor readings in SensorHubFrameMCU
 * structs. Both derive from BaseLiveInputFrame, whose virtual CopyFrom copies the shared identity
 * and timestamp fields. The derived copy methods add their own fields and reuse the target's
 * arrays when the length already matches. SensorHubFrame.Lerp blends two hub frames into the first
 * one in place, handing each sensor to SensorHubFrameMCU.Lerp. MessagePack attributes decide what
 * is serialized, and the computed status properties are left out.
 */
using System;
using System.Numerics;
using EntityTypes.hypFaceAPP;
using EntityMathematics;
using MessagePack;

namespace EntityTypes.LiveInputFrames
{
    /// <summary>
    /// With keyAsPropertyName set to true, MessagePack keys each public member by its name, so
    /// renaming a member changes its serialized key.
    /// </summary>
    [MessagePackObject(true)]
    public abstract class BaseLiveInputFrame : ICopyable
    {
        public int productID { get; set; }
        public string UserProductID { get; set; }
        /// <summary>
        /// A public field rather than a property, so SetTicks on it changes the stored TimeLong in
        /// place; through a property getter it would act on a copy of the struct.
        /// </summary>
        public TimeLong TimeStamp;
        public bool isDefinition { get; protected set; }

        /// <summary>
        /// The argument must be a BaseLiveInputFrame: the as-cast yields null for anything else,
        /// and the first field read then throws NullReferenceException. SensorHubFrame calls this
        /// before its own copy, while FaceFrame routes to its own copy, which does not copy
        /// productID or isDefinition.
        /// </summary>
        public virtual void CopyFrom(ICopyable copyable)
        {
            var from = (copyable as BaseLiveInputFrame);
            productID = from.productID;
            UserProductID = from.UserProductID;
            TimeStamp.SetTicks(from.TimeStamp.GetTicks());
            isDefinition = from.isDefinition;
        }
    }

    public class FaceFrame : BaseLiveInputFrame
    {
        /// <summary>
        /// Sized from FaceShapesDefinitions.Count at construction; shape names map to slots through
        /// FaceShapesDefinitions.GetIndex.
        /// </summary>
        public float[] shapeValues { get; set; } = new float[FaceShapesDefinitions.Count];
        public Quaternion headRotation { get; set; }
        public Quaternion leftEyeRotation { get; set; }
        public Quaternion rightEyeRotation { get; set; }
        public FaceCaptureSourceDevice deviceType { get; set; } = FaceCaptureSourceDevice.GENERIC;

        public override void CopyFrom(ICopyable copyable)
        {
            // The cast gives the argument the static type FaceFrame, so overload resolution picks
            // CopyFrom(FaceFrame) below instead of recursing into this override. A non-FaceFrame
            // argument becomes null, and the copy throws on its first field read.
            CopyFrom(copyable as FaceFrame);
        }

        public float GetShapeValueByName(string name)
        {
            //Use cached index value to retrieve appropriate shape index (Instead of parsing dictionary everytime)
            return shapeValues[FaceShapesDefinitions.GetIndex(name)];
        }

        public void SetShapeValueByName(string name, float value)
        {
            //Use cached index value to set appropriate shape index (Instead of parsing dictionary everytime)
            shapeValues[FaceShapesDefinitions.GetIndex(name)] = value;
        }

        
        /// <summary>
        /// Copies UserProductID, deviceType, the timestamp ticks, the shape values and the three
        /// rotations. The target's shape array is reallocated only when it is null or the wrong
        /// length. Exactly FaceShapesDefinitions.Count values are copied, so the source array must
        /// hold at least that many.
        /// </summary>
        public void CopyFrom(FaceFrame faceFrame)
        {
            this.UserProductID = faceFrame.UserProductID;

            this.deviceType = faceFrame.deviceType;
            this.TimeStamp.SetTicks(faceFrame.TimeStamp.GetTicks());

            if (this.shapeValues == null || this.shapeValues.Length != FaceShapesDefinitions.Count)
                this.shapeValues = new float[FaceShapesDefinitions.Count];
            Array.Copy(faceFrame.shapeValues, shapeValues, FaceShapesDefinitions.Count);

            this.headRotation = faceFrame.headRotation;
            this.leftEyeRotation = faceFrame.leftEyeRotation;
            this.rightEyeRotation = faceFrame.rightEyeRotation;
        }
    }

    [MessagePackObject(true)]
    public class SensorHubFrame : BaseLiveInputFrame
    {
        /// <summary>
        /// The elements are structs, so copying the array copies their values, not references.
        /// </summary>
        public SensorHubFrameMCU[] sensors { get; set; }
        public bool isUnicast { get; set; }
        public bool profileToggle { get; set; }
        public bool isUsingFuseData { get; set; }
        public uint headerId { get; set; }
        public uint EntitySubname { get; set; }
        public uint WiFiApiVersion { get; set; }
        public uint HubStatus { get; set; }
        public uint UdpMessageId { get; set; }
        public uint MessageLength { get; set; }
        public int TargetRate { get; set; } = 100;
        /// <summary>
        /// Zero for a null array, so loops bounded by it do nothing on a frame without sensors.
        /// </summary>
        public int sensorCount => sensors != null ? sensors.Length : 0;
        public EntitySubName SubName => (EntitySubName)EntitySubname;

        public bool isSmartsuit { get; set; }
        public bool isSmartsuitPro2 { get; set; }
        public bool isSmartgloveRight { get; set; }
        public bool isBoostModeEnabled { get; set; }


        /// <summary>
        /// Copies original into output, or into a new frame when output is null, and returns the
        /// target; a null original returns null and leaves output untouched. The sensor array is
        /// reused when its length matches and replaced otherwise. If original has no sensors, the
        /// target keeps its existing array. productID and isDefinition are not copied here; the
        /// instance CopyFrom gets them from the base class first.
        /// </summary>
        public static SensorHubFrame CopyFrom(SensorHubFrame original, SensorHubFrame output = null)
        {
            if (original == null)
                return null;

            SensorHubFrame copiedFrame;
            copiedFrame = (output != null) ? output : new SensorHubFrame();

            if (original.sensors != null)
            {
                if (copiedFrame.sensors == null || copiedFrame.sensors.Length != original.sensors.Length)
                    copiedFrame.sensors = new SensorHubFrameMCU[original.sensors.Length];

                // In this branch sensorCount equals the array length, so every element is copied.
                Array.Copy(original.sensors, copiedFrame.sensors, original.sensorCount);
            }

            copiedFrame.UserProductID = original.UserProductID;
            copiedFrame.TimeStamp = original.TimeStamp;
            copiedFrame.isUnicast = original.isUnicast;
            copiedFrame.profileToggle = original.profileToggle;
            copiedFrame.isUsingFuseData = original.isUsingFuseData;
            copiedFrame.headerId = original.headerId;
            copiedFrame.EntitySubname = original.EntitySubname;
            copiedFrame.WiFiApiVersion = original.WiFiApiVersion;
            copiedFrame.HubStatus = original.HubStatus;
            copiedFrame.UdpMessageId = original.UdpMessageId;
            copiedFrame.MessageLength = original.MessageLength;
            copiedFrame.isSmartsuit = original.isSmartsuit;
            copiedFrame.isSmartsuitPro2 = original.isSmartsuitPro2;
            copiedFrame.isSmartgloveRight = original.isSmartgloveRight;
            copiedFrame.isBoostModeEnabled = original.isBoostModeEnabled;
            copiedFrame.TargetRate = original.TargetRate;
            return copiedFrame;
        }

        /// <summary>
        /// Blends src toward dst in place and returns src itself, not a new frame. dst must have at
        /// least src.sensorCount sensors, because each index of src is paired with the same index
        /// of dst. Identity and flag fields are taken from dst outright; only the sensor values and
        /// the timestamp are interpolated.
        /// </summary>
        public static SensorHubFrame Lerp(SensorHubFrame src, SensorHubFrame dst, double t)
        {
            for (int i = 0; i < src.sensorCount; i++)
            {
                src.sensors[i].Lerp(ref dst.sensors[i], (float)t);
            }

            src.UserProductID = dst.UserProductID;
            // TimeLong times double goes through seconds: with src at 1.00 s, dst at 1.01 s and t
            // = 0.5, the step is 0.005 s and the result is 1.005 s.
            src.TimeStamp += (dst.TimeStamp - src.TimeStamp) * t;
            src.isUnicast = dst.isUnicast;
            src.profileToggle = dst.profileToggle;
            src.isUsingFuseData = dst.isUsingFuseData;
            src.headerId = dst.headerId;
            src.EntitySubname = dst.EntitySubname;
            src.WiFiApiVersion = dst.WiFiApiVersion;
            src.HubStatus = dst.HubStatus;
            src.UdpMessageId = dst.UdpMessageId;
            src.MessageLength = dst.MessageLength;
            src.isSmartsuit = dst.isSmartsuit;
            src.isSmartsuitPro2 = dst.isSmartsuitPro2;
            src.isSmartgloveRight = dst.isSmartgloveRight;
            src.isBoostModeEnabled = dst.isBoostModeEnabled;
            return src;
        }

        /// <summary>
        /// Runs the base copy first for productID, UserProductID, the timestamp and isDefinition.
        /// It then runs the static copy with this as the output, so UserProductID and the timestamp
        /// are written twice with equal values.
        /// </summary>
        public override void CopyFrom(ICopyable copyable)
        {
            base.CopyFrom(copyable);
            CopyFrom(copyable as SensorHubFrame, this);
        }
    }
    
    /// <summary>
    /// One sensor's reading: inertial vectors, orientation, position with covariances, EMF status,
    /// and a command byte whose bits carry status flags.
    /// </summary>
    [MessagePackObject(true)]
    public struct SensorHubFrameMCU : IMCUSensorData
    {
        /// <summary>
        /// Bit positions within command, read by the flag properties below and writable through
        /// CommandBitSet.
        /// </summary>
        public const int MAGNETIC_INTERFERENCE_BIT = 7;
        public const int GYRO_OVERFLOW_BIT = 6;
        public const int LOCAL_SETTING_TRUST_BIT = 5;
        public const int ACCEL_OVERFLOW_BIT = 4;
        public const int LOST_BIT = 3;
        public const int MAG_OVERFLOW_BIT = 2;

        /// <summary>
        /// The Link and Branch properties below split this as addr = Branch * 32 + Link.
        /// </summary>
        public byte addr;
        public byte isAnotherSensorConnected;
        public byte behavior;
        public uint Status;

        public byte command;

        public Vector3 acceleration, gyro, magnetometer, position;
        public Quaternion quaternion;

        public Matrix4x4 covariance_pos, covariance_rot;

        public uint microseconds;
        public int frameIndex;
        public bool isPopulatedByHubFrame;
        public bool isEMFSaturated;
        public bool isCoilPresent;
        public bool isEmfFlipDecided;
        public float relativeEmfResidual;

        /// <summary>
        /// IgnoreMember keeps the computed flags out of serialized data; each access recomputes
        /// them from command.
        /// </summary>
        [IgnoreMember]
        public bool MagneticInterference => (command >> MAGNETIC_INTERFERENCE_BIT & 1) != 0;
        [IgnoreMember]
        public bool GyroOverflow => (command >> GYRO_OVERFLOW_BIT & 1) != 0;
        [IgnoreMember]
        public bool Local_settings_trust => (command >> LOCAL_SETTING_TRUST_BIT & 1) != 0;
        [IgnoreMember]
        public bool AccelOverflow=> (command >> ACCEL_OVERFLOW_BIT & 1) != 0;
        [IgnoreMember]
        public bool Lost => (command >> LOST_BIT & 1) != 0;
        [IgnoreMember]
        public bool MagOverflow => (command >> MAG_OVERFLOW_BIT & 1) != 0;

        /// <summary>
        /// Clears the bit, then ORs in newValue shifted into place, so newValue is expected to be 0
        /// or 1; a 2 would also set the next bit up. Example: command 0 with
        /// CommandBitSet(MAGNETIC_INTERFERENCE_BIT, 1) gives 0x80, and MagneticInterference becomes
        /// true.
        /// </summary>
        public void CommandBitSet(byte bitIndex, byte newValue) =>
            command = (byte)((command & ~(1 << bitIndex)) | (newValue << bitIndex));


        /// <summary>
        /// Two uppercase hex digits for addr; for example, 70 gives "46".
        /// </summary>
        [IgnoreMember]
        public string HEX => BitConverter.ToString(new byte[] { addr });
        /// <summary>
        /// With addr = 70, Link = 70 % 32 = 6 and Branch = (70 - 6) / 32 = 2.
        /// </summary>
        [IgnoreMember]
        public int Link => addr % 32;
        [IgnoreMember]
        public int Branch => (addr - Link) / 32;

        /// <summary>
        /// Blends this sensor toward dst by t. Only position, orientation, magnetometer,
        /// acceleration, gyro and the EMF residual are interpolated. The address, status, command,
        /// covariances, EMF flags, timing and population flag are copied from dst, and
        /// _magneticInterferenceTemp is left as it was. The quaternion is renormalized after the
        /// blend.
        /// </summary>
        public void Lerp(ref SensorHubFrameMCU dst, float t)
        {
            addr = dst.addr;
            isAnotherSensorConnected = dst.isAnotherSensorConnected;
            behavior = dst.behavior;
            Status = dst.Status;
            command = dst.command;
            position = Vector3.Lerp(position, dst.position, t);
            quaternion = Quaternion.Lerp(quaternion, dst.quaternion, t);
            quaternion = Quaternion.Normalize(quaternion);
            magnetometer = Vector3.Lerp(magnetometer, dst.magnetometer, t);
            acceleration = Vector3.Lerp(acceleration, dst.acceleration, t);
            gyro = Vector3.Lerp(gyro, dst.gyro, t);
            covariance_pos = dst.covariance_pos;
            covariance_rot = dst.covariance_rot;
            isEMFSaturated = dst.isEMFSaturated;
            isCoilPresent = dst.isCoilPresent;
            isEmfFlipDecided = dst.isEmfFlipDecided;
            relativeEmfResidual = Mathf.Lerp(relativeEmfResidual, dst.relativeEmfResidual, t);
            microseconds = dst.microseconds;
            frameIndex = dst.frameIndex;
            isPopulatedByHubFrame = dst.isPopulatedByHubFrame;
        }

        /// <summary>
        /// Running magnetic-interference statistics. MessagePack ignores this field, so it restarts
        /// from its default after deserialization.
        /// </summary>
        [IgnoreMember]
        TemporalData _magneticInterferenceTemp;

        /// <summary>
        /// Continues the previous frame's counters with this frame's MagneticInterference bit. The
        /// state is stored in each struct, so the caller must pass the prior frame on every update
        /// for the counts to build up.
        /// </summary>
        public void UpdateTemporalData(SensorHubFrameMCU previousFrame)
        {
            _magneticInterferenceTemp = previousFrame._magneticInterferenceTemp.NewValue(MagneticInterference);
        }

        // NOTE: Default value should be Magnetometer not disabled (quaternions are more reliable).
        struct TemporalData
        {
            /// <summary>
            /// Window size: once the count exceeds this, the status is recomputed and both counters
            /// reset.
            /// </summary>
            const int SAMPLESCAP = 100;
            uint _totalSamples;
            uint _badSamples;
            bool _latestStatus;
            /// <summary>
            /// Changes this copy and returns it, so the caller must store the return value. On the
            /// 101st sample the bad share is _badSamples / 100: 60 bad samples give 0.6 and a true
            /// status, while 50 give 0.5 and false. Between windows, the last computed status stays
            /// in effect.
            /// </summary>
            public TemporalData NewValue(bool value)
            {
                ++_totalSamples;
                if (value)
                {
                    ++_badSamples;
                }
                if (_totalSamples > SAMPLESCAP)
                {
                    float percentage = _badSamples > 0 ? 0.01f * _badSamples : 0;
                    _latestStatus = percentage > 0.5f;
                    _totalSamples = 0;
                    _badSamples = 0;
                }
                return this;

            }
            public bool GetValue() => _latestStatus;
        }

        /// <summary>
        /// Returns the windowed status, not the instantaneous MagneticInterference bit.
        /// </summary>
        public bool GetTemporalMagneticInterferenceStatus() => _magneticInterferenceTemp.GetValue();
        public byte GetAddress() => addr;
        public string GetHex() => HEX;
        /// <summary>
        /// A sensor counts as offline when the hub frame did not populate it.
        /// </summary>
        public bool IsOffline() => !isPopulatedByHubFrame;
        public bool GetMagnetometerDisabled() => MagneticInterference;
        public bool GetEmfSaturated() => isEMFSaturated;
        public bool GetGyroscopeSaturated() => GyroOverflow;
        public bool GetAccelerometerSaturated() => AccelOverflow;
        public float GetEmfResidual() => relativeEmfResidual;
    }
}
