using System.Collections.Generic;
using System.Linq;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using MessagePack;

namespace Entities.Animation.Actions.LiveFrameCache
{
    /// <summary>
    /// This is the base class every frame cache needs to derive from that is known handling of a LiveInput type 
    /// </summary>
    public abstract class BaseLiveFrameCache : IBaseLiveFrameCache
    {
        /// <summary>
        /// Used for recording. Creates a cache for recording.
        /// </summary>
        /// <param name="options"> </param>
        /// <returns>False if failure</returns>
        protected abstract bool OnPrepareCache(AddCurveToActionOptions options);

        /// <summary>
        /// Is called when a new frame is added to the cache.
        /// </summary>
        /// <param name="syncedRootEntity"></param> Root Entity which may have several components (most important
        /// the <see cref="EntityTypes.LiveInputFrames.BaseLiveInputFrame.Frames"/> inside the
        /// <see cref="BaseLiveInputComponent"/>  
        /// <param name="timeStamp"></param> The (absolute) time when the record was triggered
        /// <param name="timeStampIndex"></param> Automatically added to the <see cref="FloatCurve.AddKey"/> while
        /// <see cref="CurveKeyType"/> is set to sampled. In non sampled mode this is just an extract output to the timestamp.
        protected abstract void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex);

        /// <summary>
        /// Is called when a new frame is added to the cache.
        /// </summary>
        /// <param name="timeStamp"></param> The (absolute) time when the record was triggered
        /// <param name="timeStampIndex"></param> Automatically added to the <see cref="FloatCurve.AddKey"/> while
        /// <see cref="CurveKeyType"/> is set to sampled. In non sampled mode this is just an extract output to the timestamp.
        /// <param name="frame"></param> The frame to add to the cache
        protected abstract void OnRecordFrame(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex,
            BaseLiveInputFrame frame, double fraction = 1d);

        /// <summary>
        /// Is called after the recording has been finished. Use this method for finalize operations
        /// </summary>
        /// <param name="duration">The total duration of a recorded clip</param>
        protected abstract void OnRecordingFinished(TimeLong duration);

        /// <summary>
        /// Is called when the recording has been finished and all freed (e.g. FlushCache)
        /// </summary>
        protected abstract void OnFreeCache();

        /// <summary>
        /// Holds the clip-relative time of every recorded key; sampled curves resolve their key
        /// times through it, so it must exist before any sampled curve is created.
        /// </summary>
        [IgnoreMember]
        private FloatCurve cacheTimestampCurve = null;

        /// <summary>
        /// Checks if cached curves are allocated
        /// </summary>
        /// <returns>Checks if cached curves are allocated</returns>
        public bool IsCacheAllocated() => cacheTimestampCurve != null;

        /// <summary>
        /// Frees the curves cache
        /// </summary>
        public virtual void FreeCurvesCache()
        {
            // Cleared before OnFreeCache so IsCacheAllocated already reports false while the
            // derived class releases its own curves.
            cacheTimestampCurve = null;
            OnFreeCache();
        }

        /// <summary>
        /// Checks if the allocated cache curves are empty
        /// </summary>
        /// <returns>Checks if the allocated cache curves are empty</returns>
        public virtual bool AreCurvesEmpty() => cacheTimestampCurve?.IsEmpty() ?? true;

        /// <summary>
        /// Used before the recording is started to prepare the cache.
        /// Internally calls the <see cref="OnPrepareCache"/>
        /// </summary>
        /// <param name="options"> </param>
        /// <returns>False if failure</returns>
        public bool TryPrepareRecordingCurvesCache(AddCurveToActionOptions options)
        {
            // The timestamp curve is created first and stored in the options so that every sampled
            // curve built in OnPrepareCache can link to it; reversing these steps would leave
            // those curves without a timestamp source.
            AddFloatCurveToAction(out cacheTimestampCurve, "timeStamp", options);
            options.timestampCurve = cacheTimestampCurve;
            // The result of the derived preparation is returned as is, but the timestamp curve
            // stays allocated and attached to the action even when it reports false.
            return OnPrepareCache(options);
        }

        /// <summary>
        /// Records a new component, which will result in saving the component data inside the cache
        /// Internally calls <see cref="OnRecordComponent"/>
        /// </summary>
        /// <param name="syncedRootEntity"></param> Root Entity which may have several components (most important
        /// the <see cref="EntityTypes.LiveInputFrames.BaseLiveInputFrame.Frames"/> inside the
        /// <see cref="BaseLiveInputComponent"/>  
        /// <param name="timeStamp"></param> The (absolute) time when the record was triggered
        public void RecordComponent(Entity syncedRootEntity, TimeLong timeStamp)
        {
            // Throws if no BaseLiveInputComponent is found; the component's own timestamp, not the
            // trigger time, becomes the stored value.
            var comp = syncedRootEntity.GetComponentWithInterface<BaseLiveInputComponent>();
            // The returned key index is handed on so every channel key of this record shares one
            // timestamp slot. Requires TryPrepareRecordingCurvesCache first, otherwise the curve
            // is null.
            int key = cacheTimestampCurve.AddKey(timeStamp, comp.timeStamp.GetSeconds());
            OnRecordComponent(syncedRootEntity, timeStamp, key);
        }

        /// <summary>
        /// Records a new frame, which will result in saving the frame data inside the cache
        /// Internally calls <see cref="OnRecordFrame"/>. This is used for recording
        /// </summary>
        /// <param name="syncedRootEntity"></param> The syncedRootEntity provides required values about the mapped
        /// <see cref="EntityTypes.LiveInputFrames.BaseLiveInputFrame.Frames"/> component.
        /// as well as the actual satus about filtering data.
        /// <param name="frame"></param> The frame contains all data recorded live during the take.
        /// <param name="timeStamp"></param> The (absolute) time when the record was triggered
        public void RecordFrame(Entity syncedRootEntity, TimeLong timeStamp, BaseLiveInputFrame frame, double fraction = 1d)
        {
            // Stores the frame's own capture time at the trigger time; the index returned here is
            // the one derived curves pass into their sampled keys, so the timestamp key must be
            // added before OnRecordFrame runs.
            int key = cacheTimestampCurve.AddKey(timeStamp, frame.TimeStamp.GetSeconds()); 
            OnRecordFrame(syncedRootEntity, timeStamp, key, frame, fraction);
        }

        /// <summary>
        /// Finalizes the record by calling <see cref="OnRecordingFinished"/>
        /// </summary>
        /// <param name="duration">The duration of this recorded clip</param>
        public void FinishRecording(TimeLong duration)
        {
            // Only forwards to the derived class; the base keeps no state of its own to finalize.
            OnRecordingFinished(duration);
        }

        /// <summary>
        /// Keyed curve with compact storage; used for the timestamp curve itself, so it is never
        /// linked to another timestamp curve.
        /// </summary>
        internal static void AddFloatCurveToAction(out FloatCurve curve, string propertyName, AddCurveToActionOptions options)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, propertyName);
            curve = FloatCurve.Small(options.numberOfAllocKeys, true, options.resizeAlignment);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// Sampled curves start at time zero with the options' sampling rate and take their real
        /// times from options.timestampCurve, which must be set before this call.
        /// </summary>
        internal static void SampledFloatCurveToAction(out FloatCurve curve, string propertyName, AddCurveToActionOptions options)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, propertyName);
            curve = new FloatCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED, EntityTypes.TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// Returns the path string so callers can look the curve up again in the recording action.
        /// </summary>
        internal static string AddBoolCurveToAction(out FloatCurve curve, string property, AddCurveToActionOptions options)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = FloatCurve.SmallByte(options.numberOfAllocKeys, true, options.resizeAlignment);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
            return path.ToString();
        }

        /// <summary>
        /// Byte-sized sampled curve for flags; like the other sampled variants it depends on
        /// options.timestampCurve being set.
        /// </summary>
        internal static string SampledBoolCurveToAction(out FloatCurve curve, string property, AddCurveToActionOptions options)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new FloatCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED_BYTE, EntityTypes.TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
            return path.ToString();
        }

        /// <summary>
        /// Half-precision keyed curve; it carries no timestamp curve link.
        /// </summary>
        internal static void AddHalfCurveToAction(out FloatCurve curve, string property, AddCurveToActionOptions options)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new FloatCurve(options.numberOfAllocKeys, CurveKeyType.SMALL_HALF, true, options.resizeAlignment);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// Half-precision sampled variant; used for the facial channels to keep the stored action
        /// small.
        /// </summary>
        internal static void SampledHalfCurveToAction(out FloatCurve curve, string property, AddCurveToActionOptions options)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new FloatCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED_HALF, EntityTypes.TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// With addKey the property's current value is stored at time zero as a starting pose. The
        /// cast throws if the property does not hold a Quaternion.
        /// </summary>
        internal static void AddQuatCurveToAction(out QuaternionCurve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new QuaternionCurve(options.numberOfAllocKeys, CurveKeyType.SMALL, true, options.resizeAlignment);
            if (addKey)
            {
                curve.AddKey(EntityTypes.TimeLong.zero, (System.Numerics.Quaternion)path.targetProperty.GetValue());
            }
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// The optional initial key is added before the timestamp curve is linked, at time zero.
        /// </summary>
        internal static void SampledQuatCurveToAction(out QuaternionCurve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new QuaternionCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED, EntityTypes.TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
            if (addKey)
            {
                curve.AddKey(EntityTypes.TimeLong.zero, (System.Numerics.Quaternion)path.targetProperty.GetValue());
            }
            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// With addKey the current value is stored at time zero; the cast throws if the property
        /// does not hold a Vector3.
        /// </summary>
        internal static void AddVec3CurveToAction(out Vector3Curve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new Vector3Curve(options.numberOfAllocKeys, CurveKeyType.SMALL, true, options.resizeAlignment);
            if (addKey)
            {
                curve.AddKey(EntityTypes.TimeLong.zero, (System.Numerics.Vector3)path.targetProperty.GetValue());
            }
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        internal static void SampledVec3CurveToAction(out Vector3Curve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new Vector3Curve(options.numberOfAllocKeys, CurveKeyType.SAMPLED, EntityTypes.TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
            if (addKey)
            {
                curve.AddKey(EntityTypes.TimeLong.zero, (System.Numerics.Vector3)path.targetProperty.GetValue());
            }
            curve.SetTimestampCurve(options.timestampCurve);
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// Matrix curves additionally record their own path via SetPath, unlike the other curve
        /// types.
        /// </summary>
        internal static void AddMatrixCurveToAction(out MatrixCurve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new MatrixCurve(options.numberOfAllocKeys, CurveKeyType.SMALL, true, options.resizeAlignment);
            if (addKey)
            {
                curve.AddKey(EntityTypes.TimeLong.zero, (System.Numerics.Matrix4x4)path.targetProperty.GetValue());
            }
            curve.SetPath(path.ToString());
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// As the keyed variant, but sampled and linked to the timestamp curve before the path is
        /// set.
        /// </summary>
        internal static void SampledMatrixCurveToAction(out MatrixCurve curve, string property, AddCurveToActionOptions options, bool addKey = false)
        {
            AnimatablePath path = options.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(options.component, property);
            curve = new MatrixCurve(options.numberOfAllocKeys, CurveKeyType.SAMPLED, EntityTypes.TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
            if (addKey)
            {
                curve.AddKey(EntityTypes.TimeLong.zero, (System.Numerics.Matrix4x4)path.targetProperty.GetValue());
            }
            curve.SetTimestampCurve(options.timestampCurve);
            curve.SetPath(path.ToString());
            options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, path.ToString(), curve);
        }

        /// <summary>
        /// Reuses a curve already on the recording action for this path, so a second prepare for
        /// the same target appends to the existing curve instead of adding a duplicate.
        /// </summary>
        protected string CreateCurveDyn<T>(string targetCurveID, string indexID, ref T curve,
            List<AnimatableAnimationTargetPath> targets, AddCurveToActionOptions options) where T : IAnimationCurve
        {
            // Every target is cast to the dynamic path type; a target that is not one yields null
            // and throws on dynamicAttributes. If nothing matches, _path is null and the next line
            // throws.
            var _path = targets.Find(e => e.component == options.component &&
                    e.targetProperty.Name == targetCurveID &&
                    (e as AnimatableDynamicAnimationTargetPath).dynamicAttributes[0].Item2 == indexID);
            curve = (T)options.recordingAction.GetFCurve(options.liveAction.liveTargetReferenceKey, _path.ToString());
            if (curve == null)
            {
                curve = (T)options.liveAction.CreateDefaultFCurveForType(_path.targetProperty.AccessorType, options.numberOfAllocKeys, true);
                options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, _path.ToString(), curve);
            }
            return _path.ToString();
        }

        /// <summary>
        /// Same lookup as CreateCurveDyn; only a newly created curve gets the timestamp link, a
        /// reused one keeps whatever link it already has.
        /// </summary>
        protected string SampledCurveDyn<T>(string targetCurveID, string indexID, ref T curve,
            List<AnimatableAnimationTargetPath> targets, AddCurveToActionOptions options) where T : IAnimationCurve
        {
            var _path = targets.Find(e => e.component == options.component &&
                    e.targetProperty.Name == targetCurveID &&
                    (e as AnimatableDynamicAnimationTargetPath).dynamicAttributes[0].Item2 == indexID);
            curve = (T)options.recordingAction.GetFCurve(options.liveAction.liveTargetReferenceKey, _path.ToString());
            if (curve == null)
            {
                curve = (T)options.liveAction.CreateSampledFCurveForType(_path.targetProperty.AccessorType,
                    TimeLong.zero, options.samplingRate, options.numberOfAllocKeys, true);
                curve.SetTimestampCurve(options.timestampCurve);
                options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, _path.ToString(), curve);
            }
            return _path.ToString();
        }

        /// <summary>
        /// Non-dynamic variant looked up by property name; reuses an existing curve on the action
        /// before creating a default one.
        /// </summary>
        protected string CreateCurve<T>(string targetCurveID, ref T curve, AnimatableComponent animatableComponent,
            EntityComponent component, AddCurveToActionOptions options) where T : IAnimationCurve
        {
            var _path = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, targetCurveID);
            curve = (T)options.recordingAction.GetFCurve(options.liveAction.liveTargetReferenceKey, _path.ToString());
            if (curve == null)
            {
                curve = (T)options.liveAction.CreateDefaultFCurveForType(_path.targetProperty.AccessorType, options.numberOfAllocKeys, true);
                options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, _path.ToString(), curve);
            }
            return _path.ToString();
        }
    }
}
