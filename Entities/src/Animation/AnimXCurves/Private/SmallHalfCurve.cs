/*
 * Reads and writes the keyframes of a curve whose keys are packed into an IFCurveModel's byte
 * array, six bytes per key: a Time timestamp and a compact value. Methods that handle one key
 * reinterpret the bytes at index times GetKeySize. The bulk, sort, search and sampling methods
 * cast the array to a SmallHalfKey span, so the two agree only while the struct is exactly six
 * bytes. Values are written through the value's Set and read back as float casts, and times move
 * as seconds between Time and TimeLong. Keys report linear interpolation and zero tangents, and
 * Sort must run before the binary search.
 */
using Entities.Animation.AnimXCurves.Private;
using EntityTypes;
using MessagePack;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Entities.Animation.AnimXCurves.Private
{
    // 6 byte keys
    [MessagePackObject()]
    public class SmallHalfCurve : IFCurveControl
    {
        /// <summary>
        /// Holds the key bytes and the key count; every write here goes straight into the model's
        /// array.
        /// </summary>
        [IgnoreMember]
        private IFCurveModel _curveModel;

        [IgnoreMember]
        public CurveKeyType keyType => CurveKeyType.SMALL_HALF;

        /// <summary>
        /// Byte stride used to turn a key index into a byte offset; it must equal the size of
        /// SmallHalfKey.
        /// </summary>
        public int GetKeySize()
        {
            return 6;
        }

        public SmallHalfCurve(IFCurveModel curveModel)
        {
            this._curveModel = curveModel;
        }

        public EntityTypes.TimeLong GetKeyTime(int index)
        {
            Span<SmallHalfKey> tmpKeys = MemoryMarshal.Cast<byte, SmallHalfKey>(_curveModel.keys.AsSpan());
            // Converts through GetSecondsDouble, whereas GetKeyInfo and the bulk getters go
            // through GetSeconds.
            return new EntityTypes.TimeLong(tmpKeys[index].timestamp.GetSecondsDouble());
        }

        public float GetKeyValue(int index)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startInd]);
            return (float)keyPtr.value;
        }

        public float GetArrayKeyValue(byte[] arr, int index)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref arr[startInd]);
            return (float)keyPtr.value;
        }

        public float GetArrayKeyValue(Span<byte> arr, int index)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref arr[startInd]);
            return (float)keyPtr.value;
        }

        public void SetKey(int index, EntityTypes.TimeLong time, float value)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startInd]);
            keyPtr.timestamp = new Time(time.GetSeconds());
            // The value is encoded by its type's Set, so reading it back gives the value at that
            // type's precision, not necessarily the exact float passed in.
            keyPtr.value.Set(value);
        }

        public void SetKeyValue(int index, float value)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startInd]);
            keyPtr.value.Set(value);
        }

        public void AddKeyValue(int index, float value)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startInd]);
            // Decodes the current value to float, adds the input and re-encodes the sum, so a run
            // of additions rounds once per call.
            keyPtr.value.Set(value + (float)keyPtr.value);
        }

        public void GetKeyInfo(int index, out EntityTypes.TimeLong time, out float value)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startInd]);
            time = new EntityTypes.TimeLong(keyPtr.timestamp.GetSeconds());
            value = (float)keyPtr.value;
        }

        /// <summary>
        /// Writes only the index, time, value and linear flag; the caller's tangent fields are left
        /// as they were.
        /// </summary>
        public void GetKeyInfo(int index, ref KeyInfo info)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startInd]);

            info.index = index;
            info.time.SetSeconds(keyPtr.timestamp.GetSeconds());
            info.value = (float)keyPtr.value;
            info.linearInterpolation = true;
        }
        /// <summary>
        /// Fills keyInfos from index 0 up to length, reading keys from startIndex onward; both
        /// spans must be large enough, or indexing throws.
        /// </summary>
        public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            Span<SmallHalfKey> keys = MemoryMarshal.Cast<byte, SmallHalfKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallHalfKey dataKey = ref keys[i + startIndex];

                keyInfo.index = i + startIndex;
                keyInfo.time.SetSeconds(dataKey.timestamp.GetSeconds());
                keyInfo.value = (float)dataKey.value;
                keyInfo.linearInterpolation = true;
            }
        }
        public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            Span<SmallHalfKey> keys = MemoryMarshal.Cast<byte, SmallHalfKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < indices.Length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallHalfKey dataKey = ref keys[indices[i]];

                keyInfo.index = indices[i];
                keyInfo.time.SetSeconds(dataKey.timestamp.GetSeconds());
                keyInfo.value = (float)dataKey.value;
                keyInfo.linearInterpolation = true;
            }
        }
        /// <summary>
        /// Writes only each entry's time; every other field keeps the caller's contents.
        /// </summary>
        public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            Span<SmallHalfKey> keys = MemoryMarshal.Cast<byte, SmallHalfKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < indices.Length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallHalfKey dataKey = ref keys[indices[i]];

                keyInfo.time.SetSeconds(dataKey.timestamp.GetSeconds());
            }
        }
        /// <summary>
        /// Only time and value are kept; the tangents and linear flag in info are not stored.
        /// </summary>
        public void SetKeyInfo(int index, ref KeyInfo info)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startInd]);
            keyPtr.timestamp.SetSeconds(info.time.GetSeconds());
            keyPtr.value.Set(info.value);
        }
        /// <summary>
        /// Copies keyInfos from index 0 up to length into the keys from startIndex onward,
        /// re-encoding each value through Set; the key range must fit inside the span.
        /// </summary>
        public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            Span<SmallHalfKey> keys = MemoryMarshal.Cast<byte, SmallHalfKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallHalfKey dataKey = ref keys[i + startIndex];

                dataKey.timestamp.SetSeconds(keyInfo.time.GetSeconds());
                dataKey.value.Set(keyInfo.value);
            }
        }
        /// <summary>
        /// Keys carry no tangent data, so both tangents come back as zero.
        /// </summary>
        public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut)
        {
            tanIn = Tangent.zero;
            tanOut = Tangent.zero;
        }

        public void AddKeyTime(int index, EntityTypes.TimeLong offsetTime)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startInd]);
            // The offset is taken as float seconds and added with Time's own operator, so it
            // applies at Time precision.
            keyPtr.timestamp = keyPtr.timestamp + offsetTime.GetSeconds();
        }

        public void SetKeyTime(int index, EntityTypes.TimeLong time)
        {
            int startInd = index * GetKeySize();
            ref SmallHalfKey keyPtr = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startInd]);
            keyPtr.timestamp.SetSeconds(time.GetSeconds());
        }

        /// <summary>
        /// Copies the first keyCount keys out, sorts them by float seconds, and writes them back
        /// over the start of the span before asking the model to update its key capacity.
        /// Array.Sort is not stable, so keys with equal timestamps may swap places.
        /// </summary>
        public void Sort()
        {
            Span<SmallHalfKey> tmpKeys = MemoryMarshal.Cast<byte, SmallHalfKey>(_curveModel.keys.AsSpan());
            SmallHalfKey[] sortedKeys = tmpKeys.Slice(0, _curveModel.keyCount).ToArray();

            Array.Sort(sortedKeys, new SmallHalfKeyComparer());
            Span<SmallHalfKey> sortedKeySpan = sortedKeys;
            sortedKeySpan.CopyTo(tmpKeys);

            _curveModel.UpdateCapacityOfKeys();
        }

        private class SmallHalfKeyComparer : IComparer
        {
            /// <summary>
            /// Keys arrive boxed through the non-generic IComparer and are ordered by their float
            /// seconds.
            /// </summary>
            public int Compare(object x, object y)
            {
                SmallHalfKey keyX = (SmallHalfKey)x;
                float timestampX = keyX.timestamp.GetSeconds();

                SmallHalfKey keyY = (SmallHalfKey)y;
                float timestampY = keyY.timestamp.GetSeconds();

                return timestampX.CompareTo(timestampY);
            }
        }

        /// <summary>
        /// On ascending timestamps, returns the key that ends the segment containing the search
        /// time within keys L to R. That is L if the time is before key L, R if it is at or after
        /// key R, the matching index on an exact hit, and otherwise the first later key. Example
        /// with keys at 0, 1, 2 and 3, L=0, R=3 and time 0.5: mid 1 is later, so R becomes 0; mid 0
        /// is earlier and key 1 is later, so the result is 1.
        /// </summary>
        public int FindClosestIndexBinarySearchEndOfSegment(
            EntityTypes.TimeLong searchTimeLong,
            int L,
            int R
        )
        {
            // The search time is narrowed to Time through float seconds, so it compares at the
            // same precision as the stored keys.
            EntityTypes.Time searchTime = new Time(
                searchTimeLong.GetSeconds()
            );
            Span<SmallHalfKey> tmpKeys = MemoryMarshal.Cast<byte, SmallHalfKey>(_curveModel.keys.AsSpan());
            int keysLen = _curveModel.keyCount;

            // An empty curve gives -1; L and R are not otherwise checked and must be valid
            // indices.
            if (keysLen == 0)
                return -1;

            // The test is strict, so a time equal to key L goes on into the loop, which normally
            // returns L as an exact match.
            if (searchTime < tmpKeys[L].timestamp)
                return L;

            if (searchTime >= tmpKeys[R].timestamp)
                return R;


            while (!(R < L))
            {
                int mid = (L + R) / 2;
                Time timestamp = tmpKeys[mid].timestamp;

                if (timestamp < searchTime)
                    L = mid + 1;
                else if (timestamp > searchTime)
                    R = mid - 1;
                else if (timestamp == searchTime)
                    return mid;


                // Checked after each narrowing step: a key at or before the time, followed by a
                // later key, means that later key closes the segment.
                if (timestamp <= searchTime && (mid + 1) < keysLen && tmpKeys[mid + 1].timestamp > searchTime)
                {
                    return mid + 1;
                }
            }

            // Reached only if the range empties before either return fires.
            return -1;
        }

        /// <summary>
        /// Estimates the sampling rate from the leading keys that lie within 5 seconds of the first
        /// key. Fewer than two keys give 0.
        /// </summary>
        public double CalculateSamplingRate()
        {
            if (_curveModel.keyCount < 2)
                return 0;

            Span<SmallHalfKey> keys = MemoryMarshal.Cast<byte, SmallHalfKey>(_curveModel.keys.AsSpan());

            // prev stays at the first key's time, so every gap is measured from the first key, not
            // from the previous one.
            double prev = keys[0].timestamp.GetSecondsDouble();
            double diff = 0;

            int fiveSecKeyCount = 1;
            for (int i = 1; i < _curveModel.keyCount; i++)
            {
                double ts = keys[i].timestamp.GetSecondsDouble();
                diff = ts - prev;

                // The first key more than 5 seconds after the first key ends the window, and later
                // keys are ignored even if they fall back inside it.
                if (diff > 5)
                    break;

                fiveSecKeyCount++;
            }

            // The second pass repeats the same test to fill an array sized by the first pass, so
            // the two loops must keep identical break conditions.
            Span<double> timestamps = new double[fiveSecKeyCount];
            timestamps[0] = prev;
            fiveSecKeyCount = 1;
            for (int i = 1; i < _curveModel.keyCount; i++)
            {
                double ts = keys[i].timestamp.GetSecondsDouble();
                diff = ts - prev;

                if (diff > 5)
                    break;

                timestamps[fiveSecKeyCount] = ts;
                fiveSecKeyCount++;
            }

            return FCurveUtils.CalculateSamplingRate(timestamps);
        }
    }
}
