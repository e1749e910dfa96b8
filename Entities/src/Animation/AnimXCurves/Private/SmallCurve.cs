/*
 * Reads and writes the keyframes of a curve whose keys are packed into an IFCurveModel's byte
 * array, twelve bytes per key: a TimeLong timestamp and a float value. Methods that handle one key
 * reinterpret the bytes at index times GetKeySize. The bulk, sort, search and sampling methods
 * cast the array to a SmallKey span, so the two agree only while SmallKey is exactly twelve bytes.
 * Times and values pass through unconverted, and keys report linear interpolation and zero
 * tangents. Sort must run before the binary search, which assumes ascending timestamps.
 */
using EntityTypes;
using MessagePack;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Entities.Animation.AnimXCurves.Private
{
    // 12 byte keys
    [MessagePackObject()]
    public class SmallCurve : IFCurveControl
    {
        /// <summary>
        /// Holds the key bytes and the key count; every write here goes straight into the model's
        /// array.
        /// </summary>
        [IgnoreMember]
        private readonly IFCurveModel _curveModel;

        [IgnoreMember]
        public CurveKeyType keyType => CurveKeyType.SMALL;

        /// <summary>
        /// Byte stride used to turn a key index into a byte offset; it must equal the size of
        /// SmallKey.
        /// </summary>
        public int GetKeySize()
        {
            return 12;
        }

        public SmallCurve(IFCurveModel curveModel)
        {
            this._curveModel = curveModel;
        }

        public TimeLong GetKeyTime(int index)
        {
            // A negative index gives TimeLong.zero instead of reading before the array; no other
            // method here has this guard.
            if (index < 0) return TimeLong.zero;

            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);

            return keyPtr.timestamp;
        }

        public float GetKeyValue(int index)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);
            return keyPtr.value;
        }

        public float GetArrayKeyValue(byte[] arr, int index)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref arr[startInd]);
            return keyPtr.value;
        }

        public float GetArrayKeyValue(Span<byte> arr, int index)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref arr[startInd]);
            return keyPtr.value;
        }

        /// <summary>
        /// Time and value are stored exactly as given, without being narrowed to a smaller type.
        /// </summary>
        public void SetKey(int index, TimeLong time, float value)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);
            keyPtr.timestamp = time;
            keyPtr.value = value;
        }

        public void SetKeyValue(int index, float value)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);
            keyPtr.value = value;
        }

        public void AddKeyValue(int index, float value)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);
            keyPtr.value += value;
        }

        public void GetKeyInfo(int index, out TimeLong time, out float value)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);
            time = keyPtr.timestamp;
            value = keyPtr.value;
        }

        /// <summary>
        /// Writes only the index, time, value and linear flag; the caller's tangent fields are left
        /// as they were.
        /// </summary>
        public void GetKeyInfo(int index, ref KeyInfo info)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);

            info.index = index;
            info.time = keyPtr.timestamp;
            info.value = keyPtr.value;
            info.linearInterpolation = true;
        }

        /// <summary>
        /// Fills keyInfos from index 0 up to length, reading keys from startIndex onward; both
        /// spans must be large enough, or indexing throws.
        /// </summary>
        public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            Span<SmallKey> keys = MemoryMarshal.Cast<byte, SmallKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallKey dataKey = ref keys[i + startIndex];

                keyInfo.index = i + startIndex;
                keyInfo.time = dataKey.timestamp;
                keyInfo.value = dataKey.value;
                keyInfo.linearInterpolation = true;
            }
        }
        public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            Span<SmallKey> keys = MemoryMarshal.Cast<byte, SmallKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < indices.Length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallKey dataKey = ref keys[indices[i]];

                keyInfo.index = indices[i];
                keyInfo.time = dataKey.timestamp;
                keyInfo.value = dataKey.value;
                keyInfo.linearInterpolation = true;
            }
        }
        /// <summary>
        /// Writes only each entry's time; every other field keeps the caller's contents.
        /// </summary>
        public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            Span<SmallKey> keys = MemoryMarshal.Cast<byte, SmallKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < indices.Length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallKey dataKey = ref keys[indices[i]];
                keyInfo.time = dataKey.timestamp;
            }
        }
        /// <summary>
        /// Only time and value are kept; the tangents and linear flag in info are not stored.
        /// </summary>
        public void SetKeyInfo(int index, ref KeyInfo info)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);
            keyPtr.timestamp = info.time;
            keyPtr.value = info.value;
        }

        /// <summary>
        /// Copies keyInfos from index 0 up to length into the keys from startIndex onward; keyInfos
        /// must hold length entries and the key range must fit inside the span.
        /// </summary>
        public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            Span<SmallKey> keys = MemoryMarshal.Cast<byte, SmallKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallKey dataKey = ref keys[i + startIndex];

                dataKey.timestamp = keyInfo.time;
                dataKey.value = keyInfo.value;
            }
        }

        public void SetKeyTime(int index, EntityTypes.TimeLong time)
        {
            int startInd = index * GetKeySize();
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);
            keyPtr.timestamp = time;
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
            ref SmallKey keyPtr = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startInd]);
            // Uses TimeLong addition directly, so the offset keeps full TimeLong precision.
            keyPtr.timestamp = keyPtr.timestamp + offsetTime;
        }

        /// <summary>
        /// Copies the first keyCount keys out, sorts them by tick count, and writes them back over
        /// the start of the span before asking the model to update its key capacity. Array.Sort is
        /// not stable, so keys with equal timestamps may swap places.
        /// </summary>
        public void Sort()
        {
            Span<SmallKey> tmpKeys = MemoryMarshal.Cast<byte, SmallKey>(_curveModel.keys.AsSpan());
            SmallKey[] sortedKeys = tmpKeys.Slice(0, _curveModel.keyCount).ToArray();

            Array.Sort(sortedKeys, new SmallKeyComparer());
            Span<SmallKey> sortedKeySpan = sortedKeys;
            sortedKeySpan.CopyTo(tmpKeys);

            _curveModel.UpdateCapacityOfKeys();
        }

        private class SmallKeyComparer : IComparer
        {
            /// <summary>
            /// Keys arrive boxed through the non-generic IComparer; comparing integer ticks keeps
            /// the order exact, with no float rounding.
            /// </summary>
            public int Compare(object x, object y)
            {
                SmallKey keyX = (SmallKey)x;
                long timestampX = keyX.timestamp.GetTicks();

                SmallKey keyY = (SmallKey)y;
                long timestampY = keyY.timestamp.GetTicks();

                return timestampX.CompareTo(timestampY);
            }
        }

        /// <summary>
        /// On ascending timestamps, returns the key that ends the segment containing searchTime
        /// within keys L to R. That is L if the time is at or before key L, R if it is at or after
        /// key R, the matching index on an exact hit, and otherwise the first later key. Example
        /// with keys at 0, 1, 2 and 3, L=0, R=3 and time 2.5: mid 1 is earlier, so L becomes 2; mid
        /// 2 is earlier and key 3 is later, so the result is 3.
        /// </summary>
        public int FindClosestIndexBinarySearchEndOfSegment(
            TimeLong searchTime,
            int L,
            int R
        )
        {
            Span<SmallKey> tmpKeys = MemoryMarshal.Cast<byte, SmallKey>(_curveModel.keys.AsSpan());
            int keysLen = _curveModel.keyCount;

            // An empty curve gives -1; L and R are not otherwise checked and must be valid
            // indices.
            if (keysLen == 0)
                return -1;

            // A time equal to key L returns L right here, without searching.
            if (searchTime <= tmpKeys[L].timestamp)
                return L;

            if (searchTime >= tmpKeys[R].timestamp)
                return R;


            while (!(R < L))
            {
                int mid = (L + R) / 2;
                TimeLong timestamp = tmpKeys[mid].timestamp;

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
        /// Passes FCurveUtils the times, in double seconds, of the leading keys whose offset from
        /// the first key does not exceed 5 under TimeLong's comparison. Fewer than two keys give 0.
        /// </summary>
        public double CalculateSamplingRate()
        {
            if (_curveModel.keyCount < 2)
                return 0;

            Span<SmallKey> keys = MemoryMarshal.Cast<byte, SmallKey>(_curveModel.keys.AsSpan());

            TimeLong prev = keys[0].timestamp;
            TimeLong diff;

            int fiveSecKeyCount = 1;
            for (int i = 1; i < _curveModel.keyCount; i++)
            {
                TimeLong ts = keys[i].timestamp;
                // prev is never advanced, so offsets are measured from the first key, and the
                // first key past the limit ends the scan.
                diff = ts - prev;

                if (diff > 5)
                    break;

                fiveSecKeyCount++;
            }

            // The second pass repeats the same test to fill an array sized by the first pass, so
            // the two loops must keep identical break conditions.
            Span<double> timestamps = new double[fiveSecKeyCount];
            timestamps[0] = prev.GetSecondsDouble();
            fiveSecKeyCount = 1;
            for (int i = 1; i < _curveModel.keyCount; i++)
            {
                TimeLong ts = keys[i].timestamp;
                diff = ts - prev;

                if (diff > 5)
                    break;

                timestamps[fiveSecKeyCount] = ts.GetSecondsDouble();
                fiveSecKeyCount++;
            }

            return FCurveUtils.CalculateSamplingRate(timestamps);
        }
    }
}
