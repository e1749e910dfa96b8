using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Entities.Animation.AnimXCurves.Private;
using EntityMathematics;
using MessagePack;
using EntityTypes;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// AnimationCurve storing an array of time keys with a value
    /// </summary>
    [MessagePackObject]
    public partial class FloatCurve : IAnimationCurve, ICloneable
    {
        [Flags]
        private enum ChangeOperations
        {
            None = 0,
            ModifyTime = 1 << 0,
            SamplingRate = 1 << 3,
        }

        /// <summary>
        /// Model aggregates shared methods to all curves of a given type
        /// </summary>
        [Key("curveModel")]
        IFCurveModel _model;

        /// <summary>
        /// Control provides low level interface to animation keys inner-type, must be allocated for each type of key
        /// </summary>
        [IgnoreMember]
        IFCurveControl _control;

        /// <summary>
        /// Floatcurve time stamp inner curve
        /// </summary>
        [IgnoreMember]
        IAnimationCurve _timestampCurve;

        /// <summary>
        /// Exposes low level info of animation keys type
        /// </summary>
        [IgnoreMember]
        public byte[] keys => _model.keys;

        /// <summary>
        /// Change is requested, the animationcurve container must perform the change
        /// </summary>
        public event EventHandler<TimeLong> onChangeRequested;

        /// <summary>
        /// Request change to the global animationcurve time
        /// </summary>
        /// <param name="newTime"></param>
        public void RaiseChangeRequested(TimeLong newTime)
        {
            onChangeRequested?.Invoke(this, newTime);
        }

        [Key("keyType")]
        public CurveKeyType keyType { get; private set; }

        [IgnoreMember]
        public bool IsSampled => keyType == CurveKeyType.SAMPLED || keyType == CurveKeyType.SAMPLED_HALF || keyType == CurveKeyType.SAMPLED_BYTE;

        public Type GetTimeType() => typeof(TimeLong);

        public Type GetValueType() => typeof(float);

        /// <summary>
        /// Full name communicated by the animation player
        /// </summary>
        [Key("path")]
        public string path { get; private set; }

        public void SetPath(string newPath)
        {
            path = newPath;
        }

        /// <summary>
        /// Animation playable channel to which we want the output playables of this curve to be connected to.
        /// </summary>
        [Key("channel")]
        public int channel { get; set; } = 0;


        public IAnimationCurve GetChannelCurve(int index)
        {
            return this;
        }

        /// <summary>
        /// Timestamp curve describes extended time keys for which
        /// </summary>
        [IgnoreMember]
        public IAnimationCurve timestampCurve => _timestampCurve;

        [Obsolete("Do not rely on serialized hashcodes!")]
        [Key("timestampCurvePath")]
        public int timestampCurvePath { get; private set; } = 0;

        /// <summary>
        /// Deserializing code won't be able to assign timestamp curve if it wasn't there at the moment of deserialization
        /// </summary>
        [Key("isTimestampCurveAssigned")]
        public bool IsTimestampCurveAssigned { get; private set; } = false;



        /// <summary>
        /// Max capacity of this curve
        /// </summary>
        [IgnoreMember]
        public int keyCapacity => _model.keyCapacity;

        /// <summary>
        /// Gets the key count, limited by the timestamp curve key count if one is assigned
        /// </summary>
        [IgnoreMember]
        public int keyCount => _timestampCurve == null ? _model.keyCount : Math.Min(_timestampCurve.keyCount, _model.keyCount);

        public bool IsEmpty()
        {
            return keyCount == 0;
        }


        [IgnoreMember] protected TimeLong offsetStartTime
        {
            get => _model.offsetStartTime;
            set => _model.offsetStartTime = value;
        }

        /// <summary>
        /// Start time, the time of the first key
        /// </summary>
        [IgnoreMember]
        public TimeLong startTime => GetStartTime();

        public TimeLong GetStartTime()
        {
            // With a timestamp curve assigned, time ranges come from that curve and not from this
            // curve's own key times.
            if (_timestampCurve != null) return _timestampCurve.startTime;

            return keyCount > 0 ? GetKeyTime(0) : TimeLong.zero;
        }

        /// <summary>
        /// End time, the last key time
        /// </summary>
        [IgnoreMember]
        public TimeLong endTime => GetEndTime();

        public TimeLong GetEndTime()
        {
            if (_timestampCurve != null) return _timestampCurve.endTime;

            return keyCount > 0 ? GetKeyTime(keyCount - 1) : TimeLong.zero;
        }

        public bool isWeighted() => true;

        public int GetKeySize() => _control.GetKeySize();

        /// <summary>
        /// Get the sampling rate for sampled curves, sampling rates are used to calculate an index statically, thus avoiding more expensive BinarySearch or linear search
        /// </summary>
        [IgnoreMember]
        public virtual double samplingRate
        {
            get
            {
                // Reading the rate flushes pending changes first, so sorting and rate
                // recalculation happen lazily on this query.
                ProcessChanges();
                return _model.samplingRate;
            }
            protected set => _model.samplingRate = value;
        }

        /// <summary>
        /// duration, time difference of the last key time to the first key time.
        /// </summary>
        [IgnoreMember]
        public TimeLong duration { get { return endTime - startTime; } }

        /// <summary>
        /// Allocates a curve with full keys
        /// </summary>
        public static FloatCurve Full(int numberOfKeys = 0, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
            => new FloatCurve(numberOfKeys, CurveKeyType.FULL, TimeLong.zero, 100.0, allocateOnlyCapacity, resizeAlignment);

        /// <summary>
        /// Allocates a curve with small keys
        /// </summary>
        public static FloatCurve Small(int numberOfKeys = 0, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
            => new FloatCurve(numberOfKeys, CurveKeyType.SMALL, TimeLong.zero, 100.0, allocateOnlyCapacity, resizeAlignment);

        /// <summary>
        /// Allocates a curve with small byte keys
        /// </summary>
        public static FloatCurve SmallByte(int numberOfKeys = 0, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
            => new FloatCurve(numberOfKeys, CurveKeyType.SMALL_BYTE, TimeLong.zero, 100.0, allocateOnlyCapacity, resizeAlignment);

        /// <summary>
        /// Allocates a sampled curve with the given start time and sampling rate
        /// </summary>
        public static FloatCurve Sampled(int numberOfKeys, TimeLong startTime, double samplingRate, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
            => new FloatCurve(numberOfKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);

        [IgnoreMember, NonSerialized]
        bool _isDirty = true;

        [IgnoreMember, NonSerialized]
        TimeLong _lastEvaluationTime = TimeLong.maxTime;

        [IgnoreMember, NonSerialized]
        int _lastEvaluationIndex = -1;

        [IgnoreMember, NonSerialized]
        float _lastEvaluationValue;

        [IgnoreMember]
        public int channelCount { get; protected set; } = 1;

        /// <summary>
        /// curve before first key
        /// </summary>
        [Key("preInfinityType")]
        public InfinityType _preInfinityType { get; internal set; } = InfinityType.Constant;

        /// <summary>
        /// curve after last key
        /// </summary>
        [Key("postInfinityType")]
        public InfinityType _postInfinityType { get; internal set; } = InfinityType.Constant;

        [IgnoreMember]
        private bool _isChangesScope = false;

        [IgnoreMember]
        private ChangeOperations _doChangeFlags = ChangeOperations.None;

        /// <summary>
        /// Backup curve buffer, useful for moving key times
        /// </summary>
        [IgnoreMember]
        IFCurveModel _bufferModel = null;

        /// <summary>
        /// Backup of the control, if allocated
        /// </summary>
        [IgnoreMember]
        IFCurveControl _bufferControl = null;


        /// <summary>
        /// Deserialization constructor
        /// </summary>
        [SerializationConstructor]
        private FloatCurve()
        {

        }

        /// <summary>
        /// Allocates a general use curve
        /// </summary>
        /// <param name="numberOfKeys">number of keys to be allocated</param>
        /// <param name="keyType">type of the keys stored by the curve</param>
        /// <param name="resizeAlignment">alignment for resizes</param>
        /// <param name="allocateOnlyCapacity">Lazy allocation of keys whenever curve count becomes equal to the max capacity</param>
        public FloatCurve(int numberOfKeys, CurveKeyType keyType, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
        {
            var offsetStartTime = TimeLong.zero;
            var samplingRate = 100.0;

            this.keyType = keyType;
            _model = new FCurveModel(
                numberOfKeys,
                TypedCurveControlKeySize(keyType),
                offsetStartTime,
                samplingRate,
                allocateOnlyCapacity,
                resizeAlignment
                );
            this.offsetStartTime = offsetStartTime;
            this.samplingRate = samplingRate;
            _control = AllocTypedCurveControl(keyType, _model);
            // The key size is reapplied from the control so the model's stride matches the layout
            // the control reads and writes.
            _model.SetKeySize(GetKeySize());
        }

        /// <summary>
        /// Allocates a curve with a given start time offset and sampling rate
        /// </summary>
        /// <param name="numberOfKeys"></param>
        /// <param name="keyType"></param>
        /// <param name="offsetStartTime"></param>
        /// <param name="samplingRate"></param>
        /// <param name="allocateOnlyCapacity"></param>
        /// <param name="resizeAlignment"></param>
        public FloatCurve(
            int numberOfKeys,
            CurveKeyType keyType,
            TimeLong offsetStartTime,
            double samplingRate = 100.0,
            bool allocateOnlyCapacity = false,
            int resizeAlignment = 4)
        {
            this.keyType = keyType;
            _model = new FCurveModel(
                numberOfKeys,
                TypedCurveControlKeySize(keyType),
               offsetStartTime,
                samplingRate,
                allocateOnlyCapacity,
                resizeAlignment
                );
            this.offsetStartTime = offsetStartTime;
            this.samplingRate = samplingRate;
            _control = AllocTypedCurveControl(keyType, _model);
            _model.SetKeySize(GetKeySize());

        }

        /// <summary>
        /// Sets the internal time stamp curve for this curve
        /// </summary>
        /// <param name="timeWrapCurve"></param>
        public void SetTimestampCurve(IAnimationCurve timeWrapCurve)
        {
            _timestampCurve = timeWrapCurve;
            IsTimestampCurveAssigned = timeWrapCurve != null;
        }

        /// <summary>
        /// Remove references of integraton curves
        /// </summary>
        /// <param name="otherCurve"></param>
        public void ClearReferences(IAnimationCurve otherCurve)
        {
            if (_timestampCurve == otherCurve)
                SetTimestampCurve(null);
        }



        /// <summary>
        /// When deserialized, curve control components are not allocated, we can only allocate it after
        /// </summary>
        public void Deserialize()
        {
            // The control is not serialized, so it must be rebuilt here before any key access
            // after deserialization.
            _control = AllocTypedCurveControl(keyType, _model);
            _model.SetKeySize(GetKeySize());

            // check for the timewrap curve!
            if (timestampCurvePath != 0)
            {
                IsTimestampCurveAssigned = true;
            }
        }

        /// <summary>
        /// Clear keys from this curve, preserving the allocated space for subsequent additions
        /// </summary>
        public void Clear() => _model.Clear();


        /// <summary>
        /// Begin changes to the hold AnimationCurve, thus delaying things such as SamplingRate calculations and time sorting
        /// </summary>
        public void BeginChanges()
        {
            _isChangesScope = true;
            _doChangeFlags = ChangeOperations.None;
        }

        /// <summary>
        /// Process all changes, if not ended the changes callback will be executed on query time
        /// </summary>
        public void EndChanges()
        {
            ProcessChanges();
        }


        /// <summary>
        /// Add key time to the frame time keys of a sampled curve
        /// </summary>
        /// <param name="index"></param>
        /// <param name="offsetTime"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddKeyTime(int index, TimeLong offsetTime) => _control.AddKeyTime(index, offsetTime);

        /// <summary>
        /// Set a curve key
        /// </summary>
        /// <param name="index">index of the key</param>
        /// <param name="time">time of the key</param>
        /// <param name="value">value of the key</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetKey(int index, TimeLong time, float value)
        {
            // Any key write marks the sampling rate stale. It is recomputed on the next
            // samplingRate read or EndChanges.
            _doChangeFlags |= ChangeOperations.SamplingRate;
            _control.SetKey(index, time, value);
        }


        /// <summary>
        /// Pushes a key with a given time into the given index, all keys are moved if necessary without changing other keys times
        /// </summary>
        /// <param name="index"></param>
        /// <param name="time"></param>
        /// <param name="value"></param>
        public void SetKeyGrow(int index, TimeLong time, float value)
        {
            // Later keys shift up one slot, and their times are left unchanged, so the caller must
            // supply a time that keeps the order.
            _model.PushAt(index);
            _doChangeFlags |= ChangeOperations.SamplingRate;
            _control.SetKey(index, time, value);
        }

        /// <summary>
        /// Sets a key at a time instance, if the timestamps are sorted, the given index given is relatively faster, than the other AddKey
        /// </summary>
        /// <param name="timeLong"></param>
        /// <param name="value"></param>
        public int AddKey(TimeLong timeLong, float value)
        {
            // Appending past the end time is the fast path and needs no search. It keeps the keys
            // sorted with no extra work.
            if (keyCount == 0 || endTime < timeLong)
            {
                _model.PushBack();
                SetKey(keyCount - 1, timeLong, value);

                _doChangeFlags |= ChangeOperations.SamplingRate;
                return keyCount - 1;
            }
            else if (_isChangesScope)
            {
                _doChangeFlags |= ChangeOperations.ModifyTime | ChangeOperations.SamplingRate;
                _model.PushBack();
                SetKey(keyCount - 1, timeLong, value);
                return keyCount - 1;
            }

            var keyIndex = FindClosestIndexBinarySearchEndOfSegment(timeLong);

            if (keyIndex < 0)
            {
                _model.PushFront();
                SetKey(0, timeLong, value);
                return 0;
            }
            else if (keyIndex >= keyCount)
            {
                _model.PushBack();
                SetKey(keyCount - 1, timeLong, value);
                return keyCount - 1;
            }

            // Equal times overwrite the existing key instead of inserting a duplicate time.
            if (GetKeyTime(keyIndex) == timeLong)
            {
                SetKey(keyIndex, timeLong, value);
                return keyIndex;
            }
            else if (keyIndex + 1 < keyCount && GetKeyTime(keyIndex + 1) == timeLong)
            {
                SetKey(keyIndex + 1, timeLong, value);
                return keyIndex + 1;
            }

            // keyIndex is the first key later than timeLong, so inserting here keeps the times
            // ascending.
            _model.PushAt(keyIndex);
            SetKey(keyIndex, timeLong, value);
            return keyIndex;
        }

        public int AddKey(ref KeyInfo keyInfo) => AddKey(keyInfo.time, keyInfo.value);
        public int AddKey(TimeLong time, bool value) => AddKey(time, value ? 1.0f : 0.0f);

        /// <summary>
        /// Removes a key from curve
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool RemoveKeyAt(int index) => _model.RemoveKeyAt(index);

        /// <summary>
        /// Gets the key time at the given index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TimeLong GetKeyTime(int index)
        {
            // If there is no TimeWrap curve return clean
            if (_timestampCurve == null)
            {
                return _control.GetKeyTime(index);
            }

            return _timestampCurve.GetKeyTime(index);
        }

        /// <summary>
        /// Set the key time at the given index
        /// </summary>
        /// <param name="index"></param>
        /// <param name="time"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetKeyTime(int index, TimeLong time) => _control.SetKeyTime(index, time);


        /// <summary>
        /// Get the key info at index
        /// </summary>
        /// <param name="index"></param>
        /// <param name="time"></param>
        /// <param name="value"></param>
        public void GetKeyInfo(int index, out TimeLong time, out float value)
        {
            _control.GetKeyInfo(index, out time, out value);

            // If there is no TimeWrap curve return clean
            if (_timestampCurve != null)
            {
                time = _timestampCurve.GetKeyTime(index);
            }
        }

        /// <summary>
        /// Get the whole key interface
        /// </summary>
        /// <param name="index"></param>
        /// <param name="info"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetKeyInfo(int index, ref KeyInfo info)
        {
            _control.GetKeyInfo(index, ref info);

            // If there is no TimeWrap curve return clean
            if (_timestampCurve != null)
            {
                info.time = _timestampCurve.GetKeyTime(index);
            }
        }

        /// <summary>
        /// Sets the key info at specific index, safely crops index withing allocated capacity
        /// </summary>
        /// <param name="index"></param>
        /// <param name="info"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetKeyInfo(int index, ref KeyInfo info) => _control.SetKeyInfo(index, ref info);

        /// <summary>
        /// Get a range of key infos
        /// </summary>
        /// <param name="startIndex">starting key index</param>
        /// <param name="length">number of keys to obtain</param>
        /// <param name="keyInfos">span of allocated key infos small enough to fit all avaible keys</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) => _control.GetKeyInfos(startIndex, length, keyInfos);

        /// <summary>
        /// Get the key infos at the given indices
        /// </summary>
        /// <param name="indices">key indices to obtain</param>
        /// <param name="keyInfos">span of allocated key infos small enough to fit all avaible keys</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            _control.GetKeyInfos(indices, keyInfos);

            // If there is no TimeWrap curve return clean
            if (_timestampCurve != null)
            {
                for (int i = 0; i < indices.Length; i++)
                    keyInfos[i].time = _timestampCurve.GetKeyTime(indices[i]);
            }
        }

        /// <summary>
        /// Set a range of keys, this method does not preserve monotonically increasing keyframe time nor sorts the keys, it will also not update the curve SamplingRate
        /// </summary>
        /// <param name="startIndex">index of the first key to update</param>
        /// <param name="length">number of keys to update</param>
        /// <param name="keyInfos">span of allocated key infos</param>
        public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) => _control.SetKeyInfos(startIndex, length, keyInfos);

        /// <summary>
        /// Sets the key value at index
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        public void SetKeyValue(int index, float value) => _control.SetKeyValue(index, value);

        /// <summary>
        /// Sets the key value at an offset index
        /// </summary>
        /// <param name="index"></param>
        /// <param name="offset"></param>
        public void AddKeyValue(int index, float offset) => _control.AddKeyValue(index, offset);

        /// <summary>
        /// Get the key value at the given index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetKeyValue(int index) => _control.GetKeyValue(index);

        public void GetKeyValue(ref float result, int index, bool isAdditive = false)
        {
            var val = GetKeyValue(index);
            result = isAdditive ? result + val : val;
        }

        public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut) => _control.GetKeyTangents(index, out tanIn, out tanOut);

        public float GetArrayKeyValue(byte[] arr, int index) => _control.GetArrayKeyValue(arr, index);

        public float GetArrayKeyValue(Span<byte> arr, int index) => _control.GetArrayKeyValue(arr, index);

        public void SetKeyBoolValue(int index, bool value) { SetKeyValue(index, value ? 1 : 0); }
        public bool GetKeyBoolValue(int index) => GetKeyValue(index) > 0.0f;

        public bool EvaluateBool(TimeLong time) => Evaluate(time) > 0.0f;

        /// <summary>
        ///  evaluates the AnimationCurve on other time and returns the value.
        /// </summary> 
        /// <param name="evalTime"></param>
        /// <returns></returns> 
        public float Evaluate(TimeLong evalTime)
        {
            if (keyCount <= 0)
                return default;

            // The cache only holds while _isDirty is false. Key edits through this class do not
            // set it, so SetDirty must be called after edits or a repeated time returns a stale
            // value.
            if (!_isDirty && evalTime == _lastEvaluationTime)
            {
                return _lastEvaluationValue;
            }

            var keyStartTime = startTime;
            var keyEndTime = endTime;

            // With a timestamp curve, the range check uses its times so it matches the indices
            // returned by the timestamp lookup.
            if (_timestampCurve != null)
            {
                keyStartTime = _timestampCurve.startTime;
                keyEndTime = _timestampCurve.endTime;
            }

            if (evalTime >= keyStartTime && evalTime <= keyEndTime)
            {
                // handles all inside keys
                var keyIndex = FindClosestIndexBinarySearchEndOfSegment(evalTime);

                if (keyIndex > 0)
                {
                    // keyIndex is the end of the segment containing evalTime, so the segment spans
                    // keyIndex-1 to keyIndex.
                    _lastEvaluationValue = (float)EvaluateInternal(evalTime, keyIndex - 1, keyIndex);
                }
                else
                {
                    // Index 0 means evalTime equals the first key time, so the first value is
                    // returned without interpolation.
                    _lastEvaluationValue = GetKeyValue(0);
                }

            }
            else if (evalTime < keyStartTime)
            {
                // Handles all pre time evaluation
                if (_preInfinityType == InfinityType.Constant)
                {
                    _lastEvaluationValue = GetKeyValue(0);
                }
                else
                {
                    _lastEvaluationValue = (float)EvaluateInfinity(evalTime, Infinity.Pre);
                }

            }
            else
            {
                // Handles all post evaluation
                if (_postInfinityType == InfinityType.Constant)
                {
                    _lastEvaluationValue = GetKeyValue(keyCount - 1);
                }
                else
                {
                    _lastEvaluationValue = (float)EvaluateInfinity(evalTime, Infinity.Post);
                }
            }


            _isDirty = false;
            _lastEvaluationTime = evalTime;

            return _lastEvaluationValue;
        }

        public void Evaluate(ref float result, TimeLong time, bool isAdditive = false)
        {
            var val = Evaluate(time);
            result = isAdditive ? result + val : val;
        }
        /// <summary>
        /// Receive changes scope callbacks, or just get executed automatically
        /// </summary>
        void ProcessChanges()
        {
            // Sorting runs before the sampling rate calculation so the rate is derived from
            // ordered times.
            if (_doChangeFlags.HasFlag(ChangeOperations.ModifyTime))
            {
                _control.Sort();
            }

            if (_doChangeFlags.HasFlag(ChangeOperations.SamplingRate))
            {
                _model.samplingRate = _control.CalculateSamplingRate();
            }

            _doChangeFlags = ChangeOperations.None;
            // Processing always closes the scope, so any later out-of-order AddKey calls search
            // and insert immediately.
            _isChangesScope = false;
        }


        #region Curve Utility


        internal int FindClosestIndexBinarySearch(TimeLong searchTime, int L, int R)
        {
            while (R >= L)
            {
                var mid = (L + R) / 2;

                var midTime = GetKeyTime(mid);

                if (midTime < searchTime) L = mid + 1;

                else if (midTime > searchTime) R = mid - 1;

                else if (midTime == searchTime) return mid;

                // Returns the start index of the segment containing searchTime. A time past the
                // last key falls through to -1.
                if (midTime <= searchTime && mid + 1 < keyCount && GetKeyTime(mid + 1) > searchTime)
                    return mid;
            }

            return -1;
        }

        /// <summary>
        /// Finds the closest index which given time is lower or equal than, returns -1 if the time is out of curve ranges
        /// </summary>
        /// <param name="searchTime"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime)
        {
            if (_timestampCurve != null)
            {
                // The timestamp lookup can report an index beyond this curve's value keys. It is
                // clamped to the last value key so callers never read past keyCount.
                var index = Math.Min(keyCount - 1, _timestampCurve.GetNearestIndex(searchTime));

                // The timestamped keys are clamped to the value key indexes
                return index;
            }

            return _control.FindClosestIndexBinarySearchEndOfSegment(searchTime, 0, keyCount - 1);
        }

        //// tiny code hack, instead of creating more function prototypes with != 0 L value (because recursion!)
        internal int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R)
        {
            if (keyCount == 0)
            {
                return -1;
            }

            // Times before key L return L rather than -1. AddKey then inserts at the front through
            // PushAt(0).
            if (searchTime < GetKeyTime(L))
            {
                return L;
            }

            while (R >= L)
            {
                var mid = (L + R) / 2;

                var midTime = GetKeyTime(mid);

                if (midTime < searchTime) L = mid + 1;

                else if (midTime > searchTime) R = mid - 1;

                else if (midTime == searchTime) return mid;

                // Returns the end index of the segment that contains searchTime (the first key
                // later than it), unlike FindClosestIndexBinarySearch, which returns the start.
                if (midTime <= searchTime && mid + 1 < keyCount && GetKeyTime(mid + 1) > searchTime)
                    return mid + 1;
            }

            return -1;
        }

        /// <summary>
        /// Evaluates once using curve infinity mode
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        double EvaluateInfinity(TimeLong time, Infinity infinity)
        {
            if (keyCount <= 0)
                return default;

            var startTimes = startTime;
            var endTimes = endTime;
            var preInfinity = _preInfinityType;
            var postInfinity = _postInfinityType;
            double value = 0;
            double interval = endTimes.GetSecondsDouble() - startTimes.GetSecondsDouble();

            // A single key, or keys sharing one time, gives a zero interval. The division below
            // would then be undefined, so 0 is returned instead of a cycled value.
            if (interval == 0f)
            {
                return value;
            }

            double ratio, ratioIF;
            double repeatTime;
            double timeRatio;
            TimeLong newTime = default;

            if (time.GetSecondsDouble() > endTimes.GetSecondsDouble())
            {

                var period = time.GetSecondsDouble() - endTimes.GetSecondsDouble();
                timeRatio = period / interval;

                ratio = Math.Abs(AnimXMath.Modf(timeRatio, out repeatTime));
            }
            else
            {

                var period = time.GetSecondsDouble() - startTimes.GetSecondsDouble();
                timeRatio = period / interval;

                ratio = Math.Abs(AnimXMath.Modf(timeRatio, out repeatTime));
            }

            // ratioIF is the offset in seconds inside one interval. With an interval of 2s and
            // time 5s past the end, ratio is 0.5 and ratioIF is 1s.
            ratioIF = interval * ratio;

            // repeatTime becomes a 1-based count of whole intervals past the boundary. Half an
            // interval past gives 0 from Modf, then 1 here.
            repeatTime = Math.Abs(repeatTime) + 1;

            if (infinity == Infinity.Pre)
            {

                if (preInfinity == InfinityType.DefaultValueType)
                {
                    // returns no modification
                    return 0;
                }
                else if (preInfinity == InfinityType.Oscillate)
                {
                    // Oscillate flips direction on every repeat. Even repeat counts mirror back
                    // from the end, odd ones run forward from the start, so the pre side
                    // alternates mirrored and forward spans.
                    if (AnimXMath.Modf(repeatTime / 2, out var _) == 0)
                        ratioIF = endTimes.GetSecondsDouble() - ratioIF;
                    else
                        ratioIF = startTimes.GetSecondsDouble() + ratioIF;
                }
                else if (preInfinity == InfinityType.Cycle || preInfinity == InfinityType.CycleRelative)
                {
                    ratioIF = endTimes.GetSecondsDouble() - ratioIF;
                }
                else if (preInfinity == InfinityType.Linear)
                {
                    var timeDifference = startTimes.GetSecondsDouble() - time.GetSecondsDouble();
                    // Linear extrapolation continues the first key's in-tangent. tan(angle) is the
                    // slope in value per second, and the value falls going backward in time.
                    var angle = TangentAngle(0, true);
                    value = GetKeyValue(0) - timeDifference * Math.Tan(angle);

                    return value;
                }
            }
            else
            {

                if (postInfinity == InfinityType.DefaultValueType)
                {
                    // returns no modification
                    return 0;
                }
                else if (postInfinity == InfinityType.Oscillate)
                {
                    if (AnimXMath.Modf(repeatTime / 2, out var _) == 0)
                        ratioIF = startTimes.GetSecondsDouble() + ratioIF;
                    else
                        ratioIF = endTimes.GetSecondsDouble() - ratioIF;
                }
                else if (postInfinity == InfinityType.Cycle || postInfinity == InfinityType.CycleRelative)
                {
                    ratioIF = startTimes.GetSecondsDouble() + ratioIF;
                }
                else if (postInfinity == InfinityType.Linear)
                {
                    var timeDifference = time.GetSecondsDouble() - endTimes.GetSecondsDouble();
                    var angle = TangentAngle(keyCount - 1, false);
                    value = GetKeyValue(keyCount - 1) + timeDifference * Math.Tan(angle);

                    return value;
                }
            }

            // newTime starts as default and only its seconds are set from ratioIF. The folded time
            // is absolute, because the start or end time was added above.
            newTime.SetSecondsDouble(ratioIF);
            // This re-enters Evaluate with a time folded back into the key range, so it takes the
            // in-range branch and does not recurse further.
            value = Evaluate(newTime);

            if (infinity == Infinity.Pre && preInfinity == InfinityType.CycleRelative)
            {
                var difference = GetKeyValue(keyCount - 1) - GetKeyValue(0);
                // CycleRelative before the first key shifts each repeat back by the net change
                // across the curve. With keys 0 to 10, one repeat back adds -10, two add -20.
                value = value - repeatTime * difference;
            }
            else if (infinity == Infinity.Post && postInfinity == InfinityType.CycleRelative)
            {
                var difference = GetKeyValue(keyCount - 1) - GetKeyValue(0);
                // CycleRelative after the last key accumulates the net change per repeat. With
                // keys 0 to 10 and time half an interval past the end, repeatTime is 1 and 10 is
                // added to the cycled value.
                value += repeatTime * difference;
            }

            return value;
        }

        /// <summary>
        /// Returns the angle in un normalized input space
        /// </summary>
        /// <param name="index"></param>
        /// <param name="inTangent"></param>
        /// <param name="xScale"></param>
        /// <param name="yScale"></param>
        /// <returns></returns>
        private double TangentAngle(int index, bool inTangent, double xScale = 1, double yScale = 1)
        {
            GetKeyTangents(index, out var inTan, out var outTan);

            double tangentX, tangentY;

            if (inTangent)
            {
                tangentX = inTan.x;
                tangentY = inTan.y;
            }
            else
            {
                tangentX = outTan.x;
                tangentY = outTan.y;
            }

            if (!AnimXMath.Equivalent(tangentX, 0f))
            {
                double angle = Math.Atan((tangentY * yScale) / (tangentX * xScale));
                return angle;
            }

            // A vertical or zero tangent gives no usable ratio. Zero y yields a flat 0 angle,
            // otherwise +-90 degrees, converted to radians on return.
            double value = AnimXMath.Equivalent(tangentY, 0f) ? 0 : Math.Sign(tangentY) * 90;

            return value * Math.PI / 180f;
        }

        private double EvaluateCurveSegment(
            SpanInterpolationMethod interpolationMethod,
            CurveInterpolatorMethod curveInterpolatorMethod,
            double time,
            double startTime,
            float startValue,
            double x1,
            double y1,
            double x2,
            double y2,
            double endTime,
            float endValue)
        {
            double value = 0.0f;
            switch (interpolationMethod)
            {
                case SpanInterpolationMethod.Bezier:
                    switch (curveInterpolatorMethod)
                    {
                        case CurveInterpolatorMethod.Bezier:
                            value = FloatCurveInterpolators.Bezier(
                                startTime,
                                startValue,
                                x1,
                                y1,
                                x2,
                                y2,
                                endTime,
                                endValue,
                                time
                            );
                            break;
                        case CurveInterpolatorMethod.Hermite:
                            value = FloatCurveInterpolators.Hermite(
                                startTime,
                                startValue,
                                x1,
                                y1,
                                x2,
                                y2,
                                endTime,
                                endValue,
                                time
                            );
                            break;
                        case CurveInterpolatorMethod.Sine:
                            value = FloatCurveInterpolators.Sine(
                                startTime,
                                startValue,
                                x1,
                                y1,
                                x2,
                                y2,
                                endTime,
                                endValue,
                                time
                            );
                            break;
                        case CurveInterpolatorMethod.Parabolic:
                            value = FloatCurveInterpolators.Parabolic(
                                startTime,
                                startValue,
                                x1,
                                y1,
                                x2,
                                y2,
                                endTime,
                                endValue,
                                time
                            );
                            break;
                        case CurveInterpolatorMethod.TangentLog:
                            value = FloatCurveInterpolators.Log(
                                startTime,
                                startValue,
                                x1,
                                y1,
                                x2,
                                y2,
                                endTime,
                                endValue,
                                time
                            );
                            break;
                    }

                    break;
                case SpanInterpolationMethod.Linear:
                    value = InterpolateLinear(time, startTime, startValue, endTime,
                        endValue);
                    break;
                case SpanInterpolationMethod.Step:
                    value = InterpolateStep(time, startTime, startValue, endTime,
                        endValue);
                    break;
                case SpanInterpolationMethod.StepNext:
                    value = InterpolateStepNext(time, startTime, startValue,
                        endTime, endValue);
                    break;
            }

            return value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private double InterpolateLinear(double time, double key1Time, float key1Value, double key2Time, float key2Value)
        {
            Debug.Assert(key1Time != key2Time);

            // Extrapolating outside the key times is allowed because the lerp is unclamped. Equal
            // key times would divide by zero, which the assert guards in debug builds.
            var lerpAlpha = (double)(time - key1Time) / (key2Time - key1Time);
            return Mathf.LerpUnclamped(key1Value, key2Value, (float)lerpAlpha);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private float InterpolateStep(double time, double key1Time, float key1Value, double key2Time,
           float key2Value) => time < key2Time ? key1Value : key2Value;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private float InterpolateStepNext(double time, double key1Time, float key1Value, double key2Time,
            float key2Value) => key2Value;
        #endregion

        /// <summary>
        /// Interface method to assign a copy from another curve, this method will allocate new memory for the control and model of this animationcurve
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public bool AssignFrom(IAnimationCurve src)
        {
            if (src is FloatCurve animXCurve)
            {
                keyType = src.keyType;
                _model.AssignFrom(animXCurve._model);
                // The control is rebuilt after the model takes the source data, so it reads with
                // the source key layout.
                _control = AllocTypedCurveControl(src.keyType, _model);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Interface method to copy from another curve, this method will recopy the model of from the other curve into this curve, if keyType does not match the curve control is reallocated for the new keyType instance
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public bool CopyFrom(IAnimationCurve src)
        {
            if (src is FloatCurve animxCurve)
            {
                _model.CopyFrom(animxCurve._model);

                // The control is rebuilt only when it is absent or the layout changes. With a
                // matching type, the existing control keeps working over the same model instance.
                if (_control == null || this.keyType != src.keyType)
                {
                    keyType = src.keyType;
                    _control = AllocTypedCurveControl(src.keyType, _model);
                }

                return true;
            }

            return false;
        }

        public IAnimationCurve Copy()
        {
            // Copy keeps this curve's key type, and CopyFrom then overwrites the model from this
            // curve.
            var copyCurve = new FloatCurve(keyCount, keyType);
            copyCurve.CopyFrom(this);
            return copyCurve;
        }

        /// <summary>
        /// Manual dirty control egde
        /// </summary>
        public void SetDirty() => _isDirty = true;

        /// <summary>
        /// Received a given time lower or equal in time than the given time
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public int GetNearestIndex(TimeLong time)
        {
            var closestIndex = FindClosestIndexBinarySearchEndOfSegment(time);
            return closestIndex;
        }

        /// <summary>
        /// Trims extra capacity space
        /// </summary>
        public void ShrinkToCount() => _model.ShrinkToCount();


        #region Curve Buffer

        /// <summary>
        /// Obtains the key count of the buffered copy of this curve
        /// </summary>
        [IgnoreMember]
        public int bufferKeyCount => _bufferModel == null ? 0 : _bufferModel.keyCount;

        /// <summary>
        /// Checks if the curve buffer is allocated
        /// </summary>
        /// <returns></returns>
        public bool HasBuffer() => _bufferModel != null && _bufferModel.keyCount > 0;

        /// <summary>
        /// Store a snapshot curev for editing or manipulating
        /// </summary>
        public void StoreBuffer()
        {
            // The buffer uses an alignment of 1 and no lazy capacity, so it is sized exactly to
            // the current key count.
            _bufferModel = new FCurveModel(keyCount, TypedCurveControlKeySize(keyType), offsetStartTime, samplingRate, false, 1);
            _bufferModel.CopyFrom(_model);
            _bufferKeyType = keyType;
            _bufferControl = AllocTypedCurveControl(keyType, _bufferModel);
        }

        /// <summary>
        /// Restore the buffer, if the buffer exists, it starts from scratch
        /// </summary>
        public void RestoreFromBuffer(int numberOfFrames)
        {
            if (!HasBuffer()) return;
            // Restoring is capped at the buffered count. Requesting more frames than were stored
            // copies only what exists.
            var numKeyFrames = Math.Min(numberOfFrames, _bufferModel.keyCount);
            _model.CopyFrom(_bufferModel, true, numKeyFrames);

            keyType = _bufferKeyType;
            _control = AllocTypedCurveControl(keyType, _model);
        }

        /// <summary>
        /// Restores the floatcurve and observedintegration channels from the curve buffer
        /// </summary>
        public void SwapBuffer()
        {
            if (!HasBuffer()) return;
            // The current model is copied into a fresh model before the buffer is assigned into
            // _model, so the previous keys survive the swap.
            var oldModel = new FCurveModel(keyCount, TypedCurveControlKeySize(keyType), offsetStartTime, samplingRate, false, 1);
            oldModel.CopyFrom(_model);
            var oldKeyType = keyType;

            // Restore from Buffer
            _model.AssignFrom(_bufferModel);
            keyType = _bufferKeyType;
            _control = AllocTypedCurveControl(keyType, _model);

            // Restore Old
            _bufferModel = oldModel;
            _bufferKeyType = oldKeyType;
            _bufferControl = AllocTypedCurveControl(_bufferKeyType, _bufferModel);
        }

        /// <summary>
        /// Clear buffer references, so the GC can dispose the buffer, does not guarante that the buffer memory will freed as it might be referenced elsewhere.
        /// </summary>
        public void ClearBuffer()
        {
            _bufferModel = null;
            _bufferControl = null;
        }
        [IgnoreMember]
        CurveKeyType _bufferKeyType;

        /// <summary>
        /// Allows access to the control of the buffer model, so the user can get the key values at the given indices
        /// </summary>
        /// <param name="keyInfo"></param>
        /// <param name="index"></param>
        public void GetBufferKeyInfo(ref KeyInfo keyInfo, int index)
        {
            if (!HasBuffer()) return;

            _bufferControl.GetKeyInfo(index, ref keyInfo);
        }

        #endregion

        /// <summary>
        /// Gets the allocated key bluk size from the curve key type
        /// </summary>
        /// <param name="keyType"></param>
        /// <returns></returns>
        static int TypedCurveControlKeySize(CurveKeyType keyType)
        {
            // Bytes per key for each layout. A type missing here throws, so new key types must be
            // added both here and in AllocTypedCurveControl.
            switch (keyType)
            {
                case CurveKeyType.FULL:
                    return 24;
                case CurveKeyType.SMALL:
                    return 12;
                case CurveKeyType.SMALL_BYTE:
                    return 5;
                case CurveKeyType.SMALL_HALF:
                    return 6;
                case CurveKeyType.SAMPLED:
                    return 4;
                case CurveKeyType.SAMPLED_BYTE:
                    return 1;
                case CurveKeyType.SAMPLED_HALF:
                    return 2;
            }

            throw new ArgumentException("Curve Key Type is not supported");
        }

        /// <summary>
        /// Allocates the typed curve control from the curve key type
        /// </summary>
        /// <param name="keyType"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        private IFCurveControl AllocTypedCurveControl(CurveKeyType keyType, IFCurveModel model)
        {
            switch (keyType)
            {
                case CurveKeyType.FULL:
                    return new FullCurve(model);
                case CurveKeyType.SMALL:
                    return new SmallCurve(model);
                case CurveKeyType.SMALL_BYTE:
                    return new SmallByteCurve(model);
                case CurveKeyType.SMALL_HALF:
                    return new SmallHalfCurve(model);
                case CurveKeyType.SAMPLED:
                    return new SampledCurve(model);
                case CurveKeyType.SAMPLED_BYTE:
                    return new SampledByteCurve(model);
                case CurveKeyType.SAMPLED_HALF:
                    return new SampledHalfCurve(model);
            }

            throw new ArgumentException("Curve Key Type is not supported");
        }


        object IAnimationCurve.Evaluate(ITime time)
        {
            return Evaluate(new TimeLong(time.GetTicks()));
        }

        void IAnimationCurve.Evaluate(ref object result, ITime time, bool isAdditive)
        {
            // result must already hold a boxed float, otherwise the unboxing cast throws.
            var floatValue = (float)result;
            Evaluate(ref floatValue, new TimeLong(time.GetTicks()), isAdditive);
            result = floatValue;
        }

        void IAnimationCurve.SetKeyValue(int index, object value)
        {
            SetKeyValue(index, ToFloatValue(value));
        }

        int IAnimationCurve.AddKey(TimeLong time, object value)
        {
            return AddKey(time, ToFloatValue(value));
        }

        private static float ToFloatValue(object value)
        {
            return value switch
            {
                float floatValue => floatValue,
                Time timeValue => (float)timeValue.GetSeconds(),
                TimeLong timeLongValue => (float)timeLongValue.GetSeconds(),
                bool boolValue => boolValue ? 1f : 0f,
                int intValue => intValue,
                Enum enumValue => Convert.ToSingle(enumValue),
                _ => (float)value
            };
        }

        void IAnimationCurve.AddKeyValue(int index, object offset)
        {
            AddKeyValue(index, (float)offset);
        }

        object IAnimationCurve.GetKeyValue(int index)
        {
            return GetKeyValue(index);
        }

        void IAnimationCurve.GetKeyValue(ref object result, int index, bool isAdditive)
        {
            var floatValue = (float)result;
            GetKeyValue(ref floatValue, index, isAdditive);
            result = floatValue;
        }

        bool IAnimationCurve.AssignFrom(IAnimationCurve src)
        {
            return AssignFrom(src);
        }

        bool IAnimationCurve.CopyFrom(IAnimationCurve src)
        {
            return CopyFrom(src);
        }

        public FloatCurve Clone()
        {
            // Clone starts with SMALL keys. CopyFrom reallocates the control whenever the source
            // key type differs.
            var clone = new FloatCurve(0, CurveKeyType.SMALL);
            clone.CopyFrom(this);
            return clone;
        }
        object ICloneable.Clone() => this.Clone();

        public void TrimEnd(TimeLong time)
        {
            if (IsEmpty() || time > endTime)
                return;

            // A cut before the first key keeps only key 0. Otherwise the key ending the segment
            // that holds time becomes the last key.
            var trimmedKeyFrame = time >= startTime ? GetNearestIndex(time) : 0;

            if (trimmedKeyFrame < 0)
            {
                trimmedKeyFrame = keyCount - 1;
            }

            _model.SetKeyCount(trimmedKeyFrame + 1);
            // The last kept key is moved onto the cut time, so the curve ends exactly at time.
            SetKeyTime(trimmedKeyFrame, time);

            ReCalculateSamplingRate();
        }

        public void TrimEnd(int trimmedKeyCount)
        {
            // A negative count, or one not below the current count, leaves the curve unchanged.
            if (IsEmpty() || trimmedKeyCount < 0 || trimmedKeyCount >= keyCount)
                return;

            _model.SetKeyCount(trimmedKeyCount);
            _model.ShrinkToCount();
        }

        private void ReCalculateSamplingRate()
        {
            // Matches timeStamp curve sampling rate
            if (_timestampCurve != null && _timestampCurve.samplingRate > 0)
            {
                samplingRate = _timestampCurve.samplingRate;
                return;
            }

            var calcSamplingRate = _control.CalculateSamplingRate();

            // Saves computing time
            if (calcSamplingRate > 0)
                samplingRate = calcSamplingRate;
        }

        /// <summary>
        /// Move a key time at the given index
        /// </summary>
        /// <param name="index"></param>
        /// <param name="time"></param>
        public void MoveKey(int index, TimeLong time)
        {
            SetKeyTime(index, time);
        }

        /// <summary>
        /// Allocate memory using a corresponding given memory
        /// </summary>
        /// <param name="numberOfKeys"></param>
        /// <param name="offsetStartTime"></param>
        /// <param name="samplingRate"></param>
        /// <param name="allocateOnlyCapacity"></param>
        public void Allocate(int numberOfKeys, TimeLong offsetStartTime, double samplingRate, bool allocateOnlyCapacity = false)
        {
            _model.offsetStartTime = offsetStartTime;
            _model.samplingRate = samplingRate;
            _model.Allocate(numberOfKeys, allocateOnlyCapacity);
        }
    }
}
