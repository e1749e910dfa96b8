/*
 * Reads and writes the keyframes of a curve whose keys are packed into the byte array of an
 * IFCurveModel, five bytes per key: a Time timestamp and a byte value. Methods that handle one key
 * reinterpret the bytes at index times GetKeySize. The bulk, sort, search and sampling methods
 * instead view the array as a span of SmallByteKey, so the two views agree only while that struct
 * is exactly five bytes long. Values come out as floats and go back either truncated to a byte or
 * reduced to 0 or 1, and every key reports step tangents. Sort must run before the binary search,
 * which assumes ascending timestamps.
 */
using EntityTypes;
using MessagePack;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Entities.Animation.AnimXCurves.Private
{
    // 5 byte keys
    [MessagePackObject()]
    public class SmallByteCurve : IFCurveControl
    {
        /// <summary>
        /// Holds the key bytes and the key count; every write here goes straight into the model's
        /// array.
        /// </summary>
        [IgnoreMember]
        private IFCurveModel _curveModel;

        [IgnoreMember]
        public CurveKeyType keyType => CurveKeyType.SMALL_BYTE;

        /// <summary>
        /// Byte stride used to turn a key index into a byte offset; it must equal the size of
        /// SmallByteKey.
        /// </summary>
        public int GetKeySize()
        {
            return 5;
        }

        public SmallByteCurve(IFCurveModel curveModel)
        {
            this._curveModel = curveModel;
        }

        public EntityTypes.TimeLong GetKeyTime(int index)
        {
            // The stored Time is converted to TimeLong through float seconds, so the result has
            // only float precision.
            Span<SmallByteKey> tmpKeys = MemoryMarshal.Cast<byte, SmallByteKey>(_curveModel.keys.AsSpan());
            return new EntityTypes.TimeLong(tmpKeys[index].timestamp.GetSeconds());
        }

        public float GetKeyValue(int index)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startInd]);
            return (float)keyPtr.value;
        }

        /// <summary>
        /// Reads from a buffer supplied by the caller, laid out like the model's keys, rather than
        /// from the model itself.
        /// </summary>
        public float GetArrayKeyValue(byte[] arr, int index)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref arr[startInd]);
            return (float)keyPtr.value;
        }

        public float GetArrayKeyValue(Span<byte> arr, int index)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref arr[startInd]);
            return (float)keyPtr.value;
        }

        /// <summary>
        /// The float value is truncated to a byte, so 2.7 stores 2; in unchecked code, values
        /// outside 0 to 255 give an unspecified byte.
        /// </summary>
        public void SetKey(int index, EntityTypes.TimeLong time, float value)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startInd]);
            keyPtr.timestamp = new EntityTypes.Time(time.GetSeconds());
            keyPtr.value = (byte)value;
        }

        public void SetKeyValue(int index, float value)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startInd]);
            keyPtr.value = (byte)value;
        }

        public void AddKeyValue(int index, float value)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startInd]);
            // The byte addition wraps in unchecked code: a stored 250 plus 10 leaves 4.
            keyPtr.value += (byte)value;
        }

        public void GetKeyInfo(int index, out EntityTypes.TimeLong time, out float value)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startInd]);
            time = new EntityTypes.TimeLong(keyPtr.timestamp.GetSeconds());
            value = (float)keyPtr.value;
        }

        /// <summary>
        /// Linear interpolation is always reported as off and both tangents as step, whatever the
        /// stored data holds.
        /// </summary>
        public void GetKeyInfo(int index, ref KeyInfo info)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startInd]);
            info.time.SetSeconds(keyPtr.timestamp.GetSeconds());
            info.value = (float)keyPtr.value;
            info.index = index;
            info.linearInterpolation = false;
            info.tanIn.type = TangentType.Step;
            info.tanOut.type = TangentType.Step;
        }
        public void SetKeyInfo(int index, ref KeyInfo info)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startInd]);
            keyPtr.timestamp.SetSeconds(info.time.GetSeconds());
            // Unlike SetKey, this treats the value as on or off: 0.3 stores 1, while 0 or any
            // negative value stores 0.
            keyPtr.value = (byte)(info.value > 0 ? 1 : 0);
        }
        /// <summary>
        /// Fills keyInfos from index 0 up to length, reading keys from startIndex onward. keyInfos
        /// must hold at least length entries and the key range must fit inside the span, or span
        /// indexing throws.
        /// </summary>
        public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            Span<SmallByteKey> keys = MemoryMarshal.Cast<byte, SmallByteKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallByteKey dataKey = ref keys[i + startIndex];

                keyInfo.time.SetSeconds(dataKey.timestamp.GetSeconds());
                keyInfo.value = dataKey.value;
                keyInfo.index = i + startIndex;
                keyInfo.linearInterpolation = false;
                keyInfo.tanIn.type = TangentType.Step;
                keyInfo.tanOut.type = TangentType.Step;
            }
        }
        public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            Span<SmallByteKey> keys = MemoryMarshal.Cast<byte, SmallByteKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < indices.Length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallByteKey dataKey = ref keys[indices[i]];

                keyInfo.time.SetSeconds(dataKey.timestamp.GetSeconds());
                keyInfo.value = dataKey.value;
                keyInfo.index = indices[i];
                keyInfo.linearInterpolation = false;
                keyInfo.tanIn.type = TangentType.Step;
                keyInfo.tanOut.type = TangentType.Step;
            }
        }
        /// <summary>
        /// Writes only each entry's time; the index, value and tangent fields keep whatever the
        /// caller left in them.
        /// </summary>
        public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            Span<SmallByteKey> keys = MemoryMarshal.Cast<byte, SmallByteKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < indices.Length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallByteKey dataKey = ref keys[indices[i]];

                keyInfo.time.SetSeconds(dataKey.timestamp.GetSeconds());
            }
        }
        public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            Span<SmallByteKey> keys = MemoryMarshal.Cast<byte, SmallByteKey>(_curveModel.keys.AsSpan());

            for (int i = 0; i < length; i++)
            {
                ref KeyInfo keyInfo = ref keyInfos[i];
                ref SmallByteKey dataKey = ref keys[i + startIndex];

                dataKey.timestamp.SetSeconds(keyInfo.time.GetSeconds());
                // Uses the same on/off rule as SetKeyInfo: a value above 0 stores 1, anything else
                // stores 0.
                dataKey.value = (byte)(keyInfo.value > 0 ? 1 : 0);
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
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startInd]);
            // The offset is taken as float seconds and added with Time's own operator, so it
            // applies at Time precision.
            keyPtr.timestamp = keyPtr.timestamp + offsetTime.GetSeconds();
        }

        public void SetKeyTime(int index, EntityTypes.TimeLong time)
        {
            int startInd = index * GetKeySize();
            ref SmallByteKey keyPtr = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startInd]);
            keyPtr.timestamp = new Time(time.GetSeconds());
        }

        /// <summary>
        /// Copies the first keyCount keys into a managed array, sorts it by timestamp, and copies
        /// it back over the start of the span; bytes past keyCount stay as they were. Array.Sort is
        /// not stable, so keys with equal timestamps may swap places. The model is then asked to
        /// update its key capacity.
        /// </summary>
        public void Sort()
        {
            Span<SmallByteKey> tmpKeys = MemoryMarshal.Cast<byte, SmallByteKey>(_curveModel.keys.AsSpan());
            SmallByteKey[] sortedKeys = tmpKeys.Slice(0, _curveModel.keyCount).ToArray();

            Array.Sort(sortedKeys, new SmallByteKeyComparer());
            Span<SmallByteKey> sortedKeySpan = sortedKeys;
            sortedKeySpan.CopyTo(tmpKeys);

            _curveModel.UpdateCapacityOfKeys();
        }

        private class SmallByteKeyComparer : IComparer
        {
            /// <summary>
            /// Keys arrive boxed through the non-generic IComparer and are ordered by their float
            /// seconds.
            /// </summary>
            public int Compare(object x, object y)
            {
                SmallByteKey keyX = (SmallByteKey)x;
                float timestampX = keyX.timestamp.GetSeconds();

                SmallByteKey keyY = (SmallByteKey)y;
                float timestampY = keyY.timestamp.GetSeconds();

                return timestampX.CompareTo(timestampY);
            }
        }

        /// <summary>
        /// On ascending timestamps, returns the key that ends the segment containing the search
        /// time within keys L to R. That is L if the time is before key L, R if it is at or after
        /// key R, the matching index on an exact hit, and otherwise the first later key. Example
        /// with keys at 0, 1, 2 and 3, L=0, R=3 and time 1.5: mid 1 is earlier, so L becomes 2, and
        /// since key 2 is later than 1.5 the result is 2.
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
            Span<SmallByteKey> tmpKeys = MemoryMarshal.Cast<byte, SmallByteKey>(_curveModel.keys.AsSpan());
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


                // Checked after each narrowing step: if the key at mid is not later than the time
                // and the next key is later, that next key closes the segment.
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

            Span<SmallByteKey> keys = MemoryMarshal.Cast<byte, SmallByteKey>(_curveModel.keys.AsSpan());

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
                // keys are ignored even if they fall back inside it. Keys at 0, 1, 7 and 2 count
                // as two.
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
