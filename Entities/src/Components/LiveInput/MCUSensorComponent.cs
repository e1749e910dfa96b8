/*
 * Holds one sensor's latest readings (rotation, position, accelerometer, gyro, magnetometer and
 * status flags) and derives entity-space and world-space values from them. Raw readings are
 * converted with FromNEDToEntities or mirrored with FlipHandedness, then turned about the up axis
 * by a yaw taken from the Y of the forward direction. The forward direction is snapped or smoothed
 * through SetSmoothForwardDirection, and a separate correction is added when it is read. Magnetic
 * interference flags are counted as they are set and summarized in windows by
 * GetTemporalMagneticInterferenceStatus. SyncTransform writes the rotation and position to the
 * owning entity's transform.
 */
using System;
using Entities.Helper;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;
using EntityMathematics.Extensions;
using MessagePack;
using System.Numerics;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// MessagePack stores members under the string given in their Key attribute, and fields marked
    /// IgnoreMember, such as trust, covariance, scale, flip and offline, are left out.
    /// </summary>
    [MessagePackObject(false)]
    public class MCUSensorComponent : EntityComponent, IInputSyncable, IByteSearchable, IMCUSensorData
    {
        /// <summary>
        /// Backing state for magneticInterference; writes go through SetMagneticInterference so
        /// that each one is counted.
        /// </summary>
        [IgnoreMember]
        bool _internalMagneticInterference = false;
        [IgnoreMember]
        Quaternion _internalQuaternion = Quaternion.Identity;
        [IgnoreMember]
        Vector3 _internalPosition = Vector3.Zero;

        [IgnoreMember]
        public override string FriendlyName { get => "MCU Sensor"; }

        /// <summary>
        /// Sensor address, 0xFF until assigned; it is what GetSearchableValue returns, the hub
        /// sorts its sensor cache by it, and SetTransformRotation checks it on the glove path.
        /// </summary>
        [Key("byteAddr")][ExposedProperty("Byte Addr")] public byte byteAddr = 0xFF;
        /// <summary>
        /// Raw sensor rotation; the entity* properties convert it on every read rather than keeping
        /// converted copies.
        /// </summary>
        [Key("_quaternion")][ExposedProperty("Quaternion")][AnimationTarget("Quaternion", true, true, false)]
        public Quaternion quaternion
        {
            get => _internalQuaternion;
            set => _internalQuaternion = value;
        }

        [Key("_position")][ExposedProperty("Position")][AnimationTarget("Position", true, true, false)]
        public Vector3 position
        {
            get => _internalPosition;
            set => _internalPosition = value;
        }

        /// <summary>
        /// Position_Trust and the two covariance matrices are exposed but not serialized; the
        /// covariances start as identity.
        /// </summary>
        [IgnoreMember][ExposedProperty("Position Trust")][AnimationTarget("Position_Trust", true, false, false)]
        public float Position_Trust { get; set; }
        [IgnoreMember][ExposedProperty("Covariance for Position")][AnimationTarget("Covariance_Position", true, false, false)]
        public Matrix4x4 covariance_position = Matrix4x4.Identity;
        [IgnoreMember][ExposedProperty("Covariance for Quaternion")][AnimationTarget("Covariance_Quaternion", true, false, false)]
        public Matrix4x4 covariance_quaternion = Matrix4x4.Identity;
        [Key("Acceleration")][ExposedProperty("Acceleration")][AnimationTarget("Acceleration", true, true, false)]
        public Vector3 acceleration { get; set; }

        [Key("Gyro")][ExposedProperty("Gyro")][AnimationTarget("Gyro", true, true, false)]
        public Vector3 gyro { get; set; }

        [Key("Magnetometer")][ExposedProperty("Magnetometer")][AnimationTarget("Magnetometer", true, true, false)]
        public Vector3 magnetometer { get; set; }

        [Key("AccelometerOverflow")][ExposedProperty("Accelometer Overflow")][AnimationTarget("AccelometerOverflow", true, false, false)]
        public bool accelometerOverflow { get; set; }

        [Key("GyrometerOverflow")][ExposedProperty("Gyrometer Overflow")][AnimationTarget("GyrometerOverflow", true, false, false)]
        public bool gyrometerOverflow { get; set; }

        [Key("MagnetometerOverflow")][ExposedProperty("Magnetometer Overflow")][AnimationTarget("MagnetometerOverflow", true, false, false)]
        public bool magnetometerOverflow { get; set; }

        [Key("Local_settings_trust")][ExposedProperty("Local Settings Trust")][AnimationTarget("Local_settings_trust", true, false, false)]
        public bool localSettingTrust { get; set; }

        /// <summary>
        /// Setting this stores the flag and also feeds the interference counters, so assigning the
        /// same value repeatedly still adds samples.
        /// </summary>
        [Key("MagneticInterference")][ExposedProperty("MagneticInterference")][AnimationTarget("MagneticInterference", true, false, false)]
        public bool magneticInterference
        {
            get => _internalMagneticInterference;
            set => SetMagneticInterference(value);
        }

        [Key("Lost")][ExposedProperty("Lost")][AnimationTarget("Lost", true, false, false)]
        public bool lost { get; set; }

        /// <summary>
        /// The EMF values can only be set from code in this assembly.
        /// </summary>
        [Key("IsEMFSaturated")][ExposedProperty("Is EMF Saturated")][AnimationTarget("IsEMFSaturated", false, false, false)]
        public bool IsEMFSaturated { get; internal set; }

        [Key("IsEmfFlipDecided")][ExposedProperty("Is EMF Flip Decided")][AnimationTarget("IsEmfFlipDecided", false, false, false)]
        public bool IsEmfFlipDecided { get; internal set; }

        [Key("RelativeEmfResidual")][ExposedProperty("Relative EMF Residual")][AnimationTarget("RelativeEmfResidual", false, false, false)]
        public float RelativeEmfResidual { get; internal set; }

        /// <summary>
        /// Rotation built from calibrationOffset by Euler(); entityCalibratedRotation and
        /// GetCalibratedEntityLocalRotation apply the same factor.
        /// </summary>
        [IgnoreMember] public Quaternion boneRotatioOffset => calibrationOffset.Euler();

        [IgnoreMember][AnimationTarget("forwardDirection", false, false, false)][ExposedProperty("Forward Direction")]
        public Vector3 forwardDirection
        {
            // Returns the stored direction with the correction added to Y only; with Y 170 and
            // correction 20 this reads 190, while GetRawForwardDirection still gives 170.
            get
            {
                var y = _forwardDirection.Y + _forwardDirectionCorrection;
                return new Vector3(_forwardDirection.X, y, _forwardDirection.Z);
            }
            // Assigning goes through SetRawForwardDirection, so a set also resets smoothing.
            set => SetRawForwardDirection(value);
        }

        internal Vector3 GetRawForwardDirection() => _forwardDirection;
        /// <summary>
        /// Sets the stored direction and the smoothing buffer to dir and arms the snap flag, so the
        /// next SetSmoothForwardDirection jumps to its target instead of damping from dir.
        /// </summary>
        public void SetRawForwardDirection(Vector3 dir)
        {
            _forwardDirection = dir;
            _firstSmoothForwardDirection = true;
            _forwardDirectionBuffer = dir;
        }
        /// <summary>
        /// The correction is kept apart from the stored direction and only applies when
        /// forwardDirection is read.
        /// </summary>
        public void SetForwardDirectionCorrection(float value) => _forwardDirectionCorrection = value;

        /// <summary>
        /// Updates the forward direction. should be applied to pelvis
        /// </summary>
        /// <param name="target">target forward direction</param>
        internal void SetSmoothForwardDirection(Vector3 target, float deltaTime = 0.0333f)
        {
            // The target is first aligned against the current buffer by NearestEuler, before
            // either the snap or the damping path uses it.
            target = Vector3Extensions.NearestEuler(_forwardDirectionBuffer, target);
            // While offline, or on the first call after a raw set, the direction jumps straight to
            // the target and the damping velocity is cleared, so no old velocity carries into
            // later damping.
            if (isOffline || _firstSmoothForwardDirection)
            {
                _forwardDirectionVelocity = Vector3.Zero;
                _forwardDirectionBuffer = target;
                _forwardDirection = target;
                _firstSmoothForwardDirection = false;
                return;
            }
            // Only Y is damped toward the target; X and Z of the buffer keep the values from the
            // last snap, and _forwardDirectionVelocity.Y carries the damping state between calls.
            _forwardDirectionBuffer.Y = _forwardDirectionBuffer.Y.SmoothDampLerp(target.Y, ref _forwardDirectionVelocity.Y, deltaTime);
            _forwardDirection = _forwardDirectionBuffer;
        }
        /// <summary>
        /// Private but serialized: the stored direction and its correction each have their own key.
        /// </summary>
        [Key("forwardDirection")][ExposedProperty("local forwardDirection")] Vector3 _forwardDirection = Vector3.Zero;
        [Key("forwardDirectionCorrection")][AnimationTarget("forwardDirectionCorrection", false, false, false)][ExposedProperty("Forward Direction Correction")] float _forwardDirectionCorrection = 0;
        /// <summary>
        /// Smoothing state kept out of serialization: the damping velocity, the snap flag and the
        /// buffer that Y is damped in.
        /// </summary>
        [IgnoreMember] Vector3 _forwardDirectionVelocity = Vector3.Zero;
        [IgnoreMember] bool _firstSmoothForwardDirection = true;
        [IgnoreMember] Vector3 _forwardDirectionBuffer = Vector3.Zero;

        [IgnoreMember]
        [ExposedProperty("Rotate180")]
        public bool spaceRotation
        {
            // True when the raw Y exceeds 90 in magnitude, so 180 or -120 read as rotated and 45
            // does not; the correction is not included.
            get => Math.Abs(GetRawForwardDirection().Y) > 90;
            // Writes 180 or 0 into the stored Y only; the buffer and snap flag are untouched, so
            // the next SetSmoothForwardDirection overwrites this value.
            set => _forwardDirection = new Vector3(_forwardDirection.X, value ? 180 : 0, _forwardDirection.Z);
        }

        [Key("CalibrationOffset")][ExposedProperty("Calibration Offset")][AnimationTarget("CalibrationOffset", false, false, false)]
        public Vector3 calibrationOffset = Vector3.Zero;
        [Key("PositionOffset")][ExposedProperty("Position Offset")][AnimationTarget("PositionOffset", false, false, false)]
        public Vector3 positionOffset = Vector3.Zero;
        [IgnoreMember] [ExposedProperty("Scale")] [AnimationTarget("SpaceScale", true, false, false)]
        public Vector3 spaceScale = Vector3.One;

        [IgnoreMember] [ExposedProperty("Flip")] [AnimationTarget("SpaceFlip", true, false, false)]
        public bool spaceflip = false;

        /// <summary>
        /// Starts true; while true, SetSmoothForwardDirection snaps instead of smoothing, and the
        /// hub leaves offline sensors out of its magnetometer mean.
        /// </summary>
        [IgnoreMember][ExposedProperty("Sensor is offline")][AnimationTarget("IsOffline", false, false, false)]
        public bool isOffline = true;

        [Key("glove")]
        [ExposedProperty("Is Smartglove")]
        public bool isSmartglove;

        /// <summary>
        /// Reads Z of forwardDirection, which the correction does not change, so this is the stored
        /// Z being greater than zero.
        /// </summary>
        [IgnoreMember]
        public bool IsCoilCalibrationFlipped => forwardDirection.Z > 0;

        /// <summary>
        /// Squared length of the raw quaternion, so a unit quaternion gives 1 with no square root
        /// taken.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Quaternion Length")]
        public float QuatMagnitude => _internalQuaternion.LengthSquared();

        /// <summary>
        /// Derived from byteAddr on every read.
        /// </summary>
        [IgnoreMember]
        public SmartsuitMCUSensorType smartsuitSensorType => SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType(byteAddr);

        /*
        * MCU relative to IMU.
        */
        [IgnoreMember]
        public Quaternion entityRotation { get { return _internalQuaternion.FromNEDToEntities(); } }
        /// <summary>
        /// Mirrors the raw quaternion without the NED conversion or the suit yaw; the glove path in
        /// SetTransformRotation writes the same value for addresses other than 6.
        /// </summary>
        [IgnoreMember]
        public Quaternion entityLocalRotation { get { return _internalQuaternion.FlipHandedness(); } }
        /// <summary>
        /// Local rotation followed by the calibration offset rotation.
        /// </summary>
        public Quaternion GetCalibratedEntityLocalRotation() => entityLocalRotation * calibrationOffset.Euler();
        [IgnoreMember]
        public Vector3 entityLocalPosition { get { return _internalPosition.FlipHandedness(); } }
        /// <summary>
        /// MCU Rotation sending to the bone 
        /// </summary>
        public Quaternion GetWorldBoneTransformRotation() => suitWorldRotation * entityCalibratedRotation;
        /// <summary>
        /// MCU Rotation during calibration (no computations)
        /// </summary>
        [IgnoreMember]
        public Quaternion entityCalibratedRotation => entityRotation * calibrationOffset.Euler();

        /// <summary>
        /// Rotates the raw acceleration by the raw quaternion before converting the frame; gyro and
        /// magnetometer below follow the same pattern.
        /// </summary>
        [IgnoreMember]
        public Vector3 entityAcceleration { get { return _internalQuaternion.MultiplyWithVector(acceleration).FromNEDToEntities(); } }

        [IgnoreMember]
        public Vector3 entityGyro { get { return _internalQuaternion.MultiplyWithVector(gyro).FromNEDToEntities(); } }

        [IgnoreMember]
        public Vector3 entityMagnetometer { get { return _internalQuaternion.MultiplyWithVector(magnetometer).FromNEDToEntities(); } }

        /// <summary>
        /// Yaw about the up axis by the negated corrected forward Y; with forward Y at 180 the turn
        /// is -180. Every entityWorld* value, GetWorldBoneTransformRotation and the suit transform
        /// rotation go through it.
        /// </summary>
        [IgnoreMember]
        Quaternion suitWorldRotation => NumericsExtension.AngleAxis(-forwardDirection.Y, Vector3.UnitY);

        [IgnoreMember]
        public Quaternion entityWorldRotation { get { return suitWorldRotation * entityRotation; } }

        [IgnoreMember]
        public Vector3 entityWorldAcceleration { get { return suitWorldRotation.MultiplyWithVector(entityAcceleration); } }

        [IgnoreMember]
        public Vector3 entityWorldGyro { get { return suitWorldRotation.MultiplyWithVector(entityGyro); } }

        [IgnoreMember]
        public Vector3 entityWorldMagnetometer { get { return suitWorldRotation.MultiplyWithVector(entityMagnetometer); } }

        /// <summary>
        /// Counters for the current interference window, and the result of the last window that was
        /// closed.
        /// </summary>
        [IgnoreMember]
        int _interferenceTotalSamples = 0;
        [IgnoreMember]
        int _interferenceBadSamples = 0;
        [IgnoreMember]
        bool _latestCountTemporalMagneticInterference = false;
        /// <summary>
        /// A window closes only when this is called with more than 50 samples counted: the bad
        /// count times 0.02 is compared with 0.5 and both counters reset. With 51 samples and 26
        /// bad that gives 0.52, true; with 25 bad it gives 0.5, false. Until a window closes, the
        /// last result is returned, false at first.
        /// </summary>
        public bool GetTemporalMagneticInterferenceStatus()
        {
            if (_interferenceTotalSamples > 50)
            {
                var interferencePercentage = 0.02f * _interferenceBadSamples;
                _interferenceTotalSamples = 0;
                _interferenceBadSamples = 0;
                _latestCountTemporalMagneticInterference = interferencePercentage > 0.5;
            }
            return _latestCountTemporalMagneticInterference;
        }

        private void SetMagneticInterference(bool value)
        {
            _internalMagneticInterference = value;

            _interferenceTotalSamples += 1;
            if(value)
                _interferenceBadSamples += 1;
        }

        /// <summary>
        /// Rotation is written before position, and each step returns without effect when there is
        /// no entity.
        /// </summary>
        public void SyncTransform()
        {
            SetTransformRotation();
            SetTransformPosition();
        }
        private void SetTransformRotation()
        {
            if (entity == null) return;
            // Glove sensors get a local rotation without the suit yaw; address 6 takes the NED
            // conversion and any other address the handedness flip.
            if (isSmartglove)
            {
                // Biomotion_Glove WiFi system has another frame
                if (byteAddr == 6)
                    entity.transform.localRotation = _internalQuaternion.FromNEDToEntities();
                else
                    entity.transform.localRotation = _internalQuaternion.FlipHandedness();
            }
            else
            {
                // Suit sensors: the NED-converted rotation turned by the suit yaw, the same value
                // as entityWorldRotation.
                var quat = _internalQuaternion.FromNEDToEntities();
                entity.transform.localRotation = suitWorldRotation * quat;
            }
        }
        private void SetTransformPosition()
        {
            // Position is the raw position mirrored, with no yaw applied.
            if (entity != null && entity.transform != null)
                entity.transform.localPosition = _internalPosition.FlipHandedness();
        }

        /// <summary>
        /// Only byteAddr is taken from another MCUSensorComponent; readings and calibration stay as
        /// they are, and other component types change nothing.
        /// </summary>
        public void Copy(EntityComponent otherComponent)
        {
            if (otherComponent is MCUSensorComponent mCUSensorComponent)
            {
                byteAddr = mCUSensorComponent.byteAddr;
            }
        }

        public byte GetSearchableValue() => byteAddr;

        /// <summary>
        /// Negates X of the raw acceleration and rotates the result by the entity's world rotation;
        /// this requires an attached entity with a transform.
        /// </summary>
        internal Vector3 WorldSpaceAcceleration()
        {
            Vector3 vectorRotatedByXSymetry = new Vector3(-acceleration.X, acceleration.Y, acceleration.Z);
            return entity.transform.rotation.MultiplyWithVector(vectorRotatedByXSymetry);
        }

        public byte GetAddress() => this.byteAddr;

        /// <summary>
        /// BitConverter writes the byte as two uppercase hex digits, so 0xFF gives "0xFF" and 6
        /// gives "0x06".
        /// </summary>
        public string GetHex() => "0x" + BitConverter.ToString(new byte[] { this.byteAddr });

        public bool IsOffline() => this.isOffline;

        /// <summary>
        /// Reports the latest interference flag, not the windowed status.
        /// </summary>
        public bool GetMagnetometerDisabled() => this.magneticInterference;

        public bool GetEmfSaturated() => IsEMFSaturated;

        public bool GetGyroscopeSaturated() => gyrometerOverflow;

        public bool GetAccelerometerSaturated() => accelometerOverflow;

        public float GetEmfResidual() => RelativeEmfResidual;
    }
}
