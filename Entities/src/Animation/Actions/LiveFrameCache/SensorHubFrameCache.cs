/*
 * Records the state of each sensor under a sensor hub into animation curves, with one
 * CacheSensorCurves entry per MCUSensorComponent found below the hub's entity. OnPrepareCache
 * builds that array and lets each entry create its own curves, pointing options.component at one
 * sensor at a time. OnRecordComponent then samples the live sensor components, and OnRecordFrame
 * samples an incoming SensorHubFrame; both key the same curves at a given timestamp. Entries are
 * matched to sensors by byte address. Which curves exist depends on whether the sensor is a
 * smartglove and on its address, so the record paths must key only curves that Initialize created.
 * After OnFreeCache clears the array, it must be prepared again before recording.
 */
using System;
using Entities.Animation.AnimXCurves;
using Entities.Components.LiveInput;
using Entities.JalvorixCaptureTools.SensorHub;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Serilog;
using Math = System.Math;

namespace Entities.Animation.Actions.LiveFrameCache
{
    /// <summary>
    /// T must be an ILiveInputFrameToWorldUpdater for this hub component type with a parameterless
    /// constructor, so that each cache can create its own instance in _converter.
    /// </summary>
    public class SensorHubFrameCache<T, SensorHubComponentType> : BaseLiveFrameCache where T : ILiveInputFrameToWorldUpdater<SensorHubComponentType, SensorHubFrame>, new()  where SensorHubComponentType : SensorHubComponent
    {
        #region CacheDataDefinition
        /// <summary>
        /// Holds one entry per sensor, in the order GetComponentsInChildren returned them at
        /// prepare time. It is null before OnPrepareCache and again after OnFreeCache.
        /// </summary>
        [MessagePack.IgnoreMember] private CacheSensorCurves[] _cacheSensorCurves = null;
        #endregion
        #region Constructor
        [MessagePack.IgnoreMember]
        private readonly T _converter = new T();
        #endregion
        protected override void OnFreeCache()
        {
            _cacheSensorCurves = null;
        }

        protected override bool OnPrepareCache(AddCurveToActionOptions options)
        {
            var component = (SensorHubComponent)options.component;
            var sensorComponents = component.entity.GetComponentsInChildren<MCUSensorComponent>();
            int sensorComponentCount = sensorComponents.Length;

            // The entries are structs, so the array stores them inline, and each starts with
            // default fields until Initialize fills it.
            _cacheSensorCurves = new CacheSensorCurves[sensorComponentCount];
            var oldComponent = options.component;
            
            for (int i = 0; i < sensorComponentCount; i++)
            {
                // Initialize reads its sensor from options.component, so the field is swapped on
                // each iteration and restored after the loop to leave the caller's options as they
                // were.
                options.component = sensorComponents[i];
                // Calling Initialize on the array element itself changes the stored struct.
                // Calling it on a copy would leave the entry's curves unset.
                _cacheSensorCurves[i].Initialize(options);
            }

            options.component = oldComponent;
            return true;
        }

        protected override void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex)
        {
            // The hub is looked up on the synced root on each call, and each cache entry is
            // resolved back to its live sensor through its stored address.
            var sensorHubComponent       = syncedRootEntity.GetComponentWithInterface<SensorHubComponent>();
            
            var addKeyOptions = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex);

            int sensorCacheLength = _cacheSensorCurves.Length;
            // If no sensors were found at prepare time, there is nothing to key.
            if(sensorCacheLength == 0)
                return;

            for (int i = 0; i < sensorCacheLength; i++)
            {
                // The ref local works on the stored struct directly instead of copying all its
                // curve fields on each iteration.
                ref CacheSensorCurves cache  = ref _cacheSensorCurves[i];

                var sensorComponent          = sensorHubComponent.GetMCUComponentForSensorType(cache.addr);

                // Continuous samples such as orientation, raw IMU vectors and covariances are
                // keyed with the key reducer skipped, while flags and position go through it. The
                // flag is set again before each group because the branches leave it in different
                // states.
                addKeyOptions.skipKeyReducer = true;
                // An invalid quaternion is not keyed, so the curve has a gap for this timestamp
                // instead of a bad rotation.
                if(sensorComponent.quaternion.IsQuaternionValid())
                    FCurveUtils.AddKeyEx(cache.quaternion, sensorComponent.quaternion, addKeyOptions);

                // Only non-glove sensors get these raw IMU and status curves in Initialize, so the
                // same condition guards the keys here.
                if (!sensorComponent.isSmartglove)
                {
                    FCurveUtils.AddKeyEx(cache.acceleration,    sensorComponent.acceleration,    addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.gyro,            sensorComponent.gyro,            addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.magnetometer,    sensorComponent.magnetometer,    addKeyOptions);

                    addKeyOptions.skipKeyReducer = false;

                    FCurveUtils.AddKeyEx(cache.accelometerOverflow, sensorComponent.accelometerOverflow, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.gyrometerOverflow,   sensorComponent.gyrometerOverflow,   addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.magnetometerOverflow,sensorComponent.magnetometerOverflow,addKeyOptions);

                    FCurveUtils.AddKeyEx(cache.localSettingTrust,    sensorComponent.localSettingTrust,      addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.magneticInterference, sensorComponent.magneticInterference,   addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.lost,                 sensorComponent.lost,                   addKeyOptions);
                }

                // The reducer is reset here because the smartglove path skips the reset inside the
                // branch above.
                addKeyOptions.skipKeyReducer = false;
                
                FCurveUtils.AddKeyEx(cache.isOffline, sensorComponent.isOffline, addKeyOptions);

                // Everything below applies only to smartglove sensors, which mirrors the early
                // return in Initialize that leaves these curves null for other sensors.
                if (!sensorComponent.isSmartglove)
                    continue;

                FCurveUtils.AddKeyEx(cache.IsEMFSaturated, sensorComponent.IsEMFSaturated, addKeyOptions);

                // Addresses 7 and 6 each get extra curves in Initialize. Only the curves created
                // for the matching address may be keyed here.
                if (sensorComponent.byteAddr == 7)
                {
                    addKeyOptions.skipKeyReducer = true;
                    FCurveUtils.AddKeyEx(cache.PositionCovariance, sensorComponent.covariance_position,     addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.QuaternionCovariance, sensorComponent.covariance_quaternion, addKeyOptions);
                    
                    addKeyOptions.skipKeyReducer = false;
                    FCurveUtils.AddKeyEx(cache.Position_Trust, sensorComponent.Position_Trust, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.IsEmfFlipDecided, sensorComponent.IsEmfFlipDecided, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.RelativeEmfResidual, sensorComponent.RelativeEmfResidual, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.position, sensorComponent.position, addKeyOptions);

                } 
                else
                {
                    FCurveUtils.AddKeyEx(cache.position, sensorComponent.position, addKeyOptions);

                    if (sensorComponent.byteAddr == 6)
                    {
                        addKeyOptions.skipKeyReducer = false;                        
                        FCurveUtils.AddKeyEx(cache.ForwardDirection, sensorComponent.GetRawForwardDirection(), addKeyOptions);
                    }
                }
            }
        }

        /// <summary>
        /// Keys values from a received SensorHubFrame instead of the live components, and passes
        /// fraction into the key options along with the timestamp. Frame entries are mapped to
        /// cache entries by address, so their order in the frame does not matter.
        /// </summary>
        protected override void OnRecordFrame(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex, BaseLiveInputFrame baseFrame, double fraction = 1.0)
        {
            var sensorHubFrame = (SensorHubFrame) baseFrame;
            var addKeyOptions = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, fraction: fraction);

            // For each distinct sensor address look for the sensor component with the corresponding address.
            // If we found no component for a address we skip the _curveCache write for that address.
            // As soon as we found a component for an address we add it's values to the _curveCache
            
            for (int i = 0; i < sensorHubFrame.sensors.Length; i++)
            {
                // Every sensor entry in the frame is visited, whatever the cache length.
                ref SensorHubFrameMCU sensorInput = ref sensorHubFrame.sensors[i];

                // Each lookup is a linear scan of the cache. For example, 19 sensors in the frame
                // against 19 cache entries cost up to 361 address comparisons per frame.
                int sensorCacheIndex = FindCacheSensorCurveIndexByAddr(sensorInput.addr);
                if (sensorCacheIndex < 0) 
                    continue;

                ref CacheSensorCurves cache = ref _cacheSensorCurves[sensorCacheIndex];

                addKeyOptions.skipKeyReducer = true;

                if(sensorInput.quaternion.IsQuaternionValid())
                    FCurveUtils.AddKeyEx(cache.quaternion, sensorInput.quaternion, addKeyOptions);

                // The branch is chosen by the frame-wide isSmartsuit flag here, whereas
                // OnRecordComponent branches on each sensor's isSmartglove.
                if (sensorHubFrame.isSmartsuit)
                {
                    FCurveUtils.AddKeyEx(cache.acceleration,    sensorInput.acceleration, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.gyro,            sensorInput.gyro, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.magnetometer,    sensorInput.magnetometer, addKeyOptions);

                    addKeyOptions.skipKeyReducer = false;

                    FCurveUtils.AddKeyEx(cache.accelometerOverflow, sensorInput.AccelOverflow, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.gyrometerOverflow,   sensorInput.GyroOverflow, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.magnetometerOverflow,sensorInput.MagOverflow, addKeyOptions);

                    FCurveUtils.AddKeyEx(cache.localSettingTrust,   sensorInput.Local_settings_trust, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.magneticInterference, sensorInput.MagneticInterference, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.lost,                sensorInput.Lost, addKeyOptions);
                    FCurveUtils.AddKeyEx(cache.isOffline,           !sensorInput.isPopulatedByHubFrame, addKeyOptions); // we are inverting it so we match the Live Input isOnline
                }
                else
                {                                
                    addKeyOptions.skipKeyReducer = false;
                    FCurveUtils.AddKeyEx(cache.IsEMFSaturated, sensorInput.isEMFSaturated, addKeyOptions);
                    
                    if(sensorInput.addr == 7) //Signal coil proxy value
                    {
                        addKeyOptions.skipKeyReducer = true;
                        FCurveUtils.AddKeyEx(cache.PositionCovariance, sensorInput.covariance_pos, addKeyOptions);
                        FCurveUtils.AddKeyEx(cache.QuaternionCovariance, sensorInput.covariance_rot, addKeyOptions);

                        addKeyOptions.skipKeyReducer = false;
                        // These three values are read from the component captured in Initialize,
                        // not from the frame entry, so they reflect that component's state at the
                        // moment of recording.
                        FCurveUtils.AddKeyEx(cache.Position_Trust, cache.component.Position_Trust, addKeyOptions);
                        FCurveUtils.AddKeyEx(cache.IsEmfFlipDecided, cache.component.IsEmfFlipDecided, addKeyOptions);
                        FCurveUtils.AddKeyEx(cache.RelativeEmfResidual, cache.component.RelativeEmfResidual, addKeyOptions);
                        // For this address, the offline curve is driven by coil presence instead
                        // of isPopulatedByHubFrame.
                        FCurveUtils.AddKeyEx(cache.isOffline, !sensorInput.isCoilPresent, addKeyOptions);
                        FCurveUtils.AddKeyEx(cache.position, sensorInput.position, addKeyOptions);
                    }
                    else
                    {
                        addKeyOptions.skipKeyReducer = false;
                        FCurveUtils.AddKeyEx(cache.position, sensorInput.position, addKeyOptions);
                        FCurveUtils.AddKeyEx(cache.isOffline, !sensorInput.isPopulatedByHubFrame, addKeyOptions); // we are inverting it so we match the Live Input isOnline

                        //Proxy check for TWOBYTE v1.0.0 or later
                        if(sensorInput.addr == 6)
                        {
                            addKeyOptions.skipKeyReducer = false;
                            // The forward direction is likewise read from the stored component,
                            // not from the frame.
                            FCurveUtils.AddKeyEx(cache.ForwardDirection, cache.component.GetRawForwardDirection(), addKeyOptions);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the first entry with the given address, or -1 if there is none. If
        /// two entries share an address, only the first is ever keyed from frames.
        /// </summary>
        private int FindCacheSensorCurveIndexByAddr(byte addr)
        {
            for (int i = 0; i < _cacheSensorCurves.Length; i++)
                if (_cacheSensorCurves[i].addr == addr)
                    return i;

            return -1;
        }

        /// <summary>
        /// There is nothing to finalize, so the recorded keys are left as they are.
        /// </summary>
        protected override void OnRecordingFinished(TimeLong duration) { }

       
        /// <summary>
        /// Holds one sensor's curves, together with the component and address used to find that
        /// sensor again. Curves that do not apply to the sensor's kind stay null.
        /// </summary>
        private struct CacheSensorCurves
        {
            /// <summary>
            /// Kept so that frame recording can read values the frame entry does not carry.
            /// </summary>
            public MCUSensorComponent component;
            public byte addr;

            public QuaternionCurve quaternion;

            public Vector3Curve position;

            public Vector3Curve acceleration;
            public Vector3Curve gyro;
            public Vector3Curve magnetometer;

            public FloatCurve accelometerOverflow;
            public FloatCurve gyrometerOverflow;
            public FloatCurve magnetometerOverflow;
            public FloatCurve localSettingTrust;
            public FloatCurve magneticInterference;
            public FloatCurve lost;
            public FloatCurve isOffline;

            public FloatCurve Position_Trust;
            public FloatCurve IsEMFSaturated;
            public FloatCurve IsEmfFlipDecided;
            public FloatCurve RelativeEmfResidual;
            public MatrixCurve PositionCovariance;
            public MatrixCurve QuaternionCovariance;
            
            public Vector3Curve ForwardDirection;
            
            /// <summary>
            /// Creates this sensor's curves from options.component, which the caller must first set
            /// to an MCUSensorComponent. Every sensor gets isOffline and quaternion. Non-glove
            /// sensors add IMU vectors and status flags. Glove sensors add position and
            /// IsEMFSaturated, plus covariance and trust curves at address 7 or a forward-direction
            /// curve at address 6.
            /// </summary>
            public void Initialize(AddCurveToActionOptions options)
            {
                component = options.component as MCUSensorComponent;
                addr = component.byteAddr;

                AddBoolCurveToAction(out isOffline,     "isOffline",      options);
                SampledQuatCurveToAction(out quaternion,  "quaternion",     options);

                if (!component.isSmartglove)
                {
                    SampledVec3CurveToAction(out acceleration,   "acceleration",  options);
                    SampledVec3CurveToAction(out gyro,           "gyro",          options);
                    SampledVec3CurveToAction(out magnetometer,   "magnetometer",  options);

                    AddBoolCurveToAction(out accelometerOverflow, "accelometerOverflow", options);
                    AddBoolCurveToAction(out gyrometerOverflow, "gyrometerOverflow", options);
                    AddBoolCurveToAction(out magnetometerOverflow, "magnetometerOverflow", options);

                    AddBoolCurveToAction(out localSettingTrust,     "localSettingTrust",      options);
                    AddBoolCurveToAction(out magneticInterference,  "magneticInterference",   options);
                    AddBoolCurveToAction(out lost,                  "lost",                   options);
                }

                // Non-glove sensors stop here, so position and the curves below remain null for
                // them.
                if (!component.isSmartglove)
                    return;

                SampledVec3CurveToAction(out position,     "position", options);

                AddBoolCurveToAction(out IsEMFSaturated, "IsEMFSaturated", options);

                if (addr == 7)
                {
                    var sPositionCovariance = "covariance_position";
                    SampledMatrixCurveToAction(out PositionCovariance, sPositionCovariance, options);
                    
                    var sQuaternionCovariance = "covariance_quaternion";
                    SampledMatrixCurveToAction(out QuaternionCovariance, sQuaternionCovariance, options);
                    
                    AddFloatCurveToAction(out Position_Trust, "Position_Trust", options);
                    AddBoolCurveToAction(out IsEmfFlipDecided, "IsEmfFlipDecided", options);
                    AddFloatCurveToAction(out RelativeEmfResidual, "RelativeEmfResidual", options);
                }
                else if (addr == 6)
                {
                    // This curve is created with AddVec3CurveToAction, not the sampled variant
                    // used for position.
                    AddVec3CurveToAction(out ForwardDirection, "forwardDirection", options);
                }
            }
        }
    }
}
