/*
 * Reads and writes keys stored as 24-byte FullKey records in the model's byte array,
 * reinterpreting those bytes in place through Unsafe.As instead of copying them out. Each tangent
 * is kept as a type and a slope only: reads hand it out as (1, slope), and writes keep only y
 * divided by x. FindClosestIndexBinarySearchEndOfSegment expects keys in time order; SetKeyTime
 * and AddKeyTime can break that order, and Sort restores it. CalculateSamplingRate estimates a
 * rate from the leading keys.
 */
using EntityTypes;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Entities.Animation.AnimXCurves.Private
{
    // 24 byte keys
    public class FullCurve : IFCurveControl
    {
        /// <summary>
        /// Curve control over 24-byte keys: a TimeLong timestamp, a float value and both tangents.
        /// Tangents are handed out as the direction (1, slope).
        /// </summary>
        private readonly IFCurveModel _curveModel;

        public CurveKeyType keyType => CurveKeyType.FULL;

        /// <summary>
        /// This value must equal the packed size of FullKey, because Key and GetArrayKeyValue
        /// multiply the index by it to find a key's first byte.
        /// </summary>
        public int GetKeySize() => 24;

        public FullCurve(IFCurveModel curveModel)
        {
            _curveModel = curveModel;
        }

        /// <summary>
        /// Returns a reference into the model's bytes, so assignments through it change the stored
        /// key directly. For example, key 3 starts at byte 72.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ref FullKey Key(int index) => ref Unsafe.As<byte, FullKey>(ref _curveModel.keys[index * GetKeySize()]);

        public TimeLong GetKeyTime(int index)
        {
            // A negative index returns TimeLong.zero instead of indexing the array.
            if (index < 0) return TimeLong.zero;
            return Key(index).timestamp;
        }

        public float GetKeyValue(int index) => Key(index).value;

        /// <summary>
        /// Reads from a caller's buffer laid out like the model's keys, not from the model itself.
        /// </summary>
        public float GetArrayKeyValue(byte[] arr, int index) => Unsafe.As<byte, FullKey>(ref arr[index * GetKeySize()]).value;

        public float GetArrayKeyValue(Span<byte> arr, int index) => Unsafe.As<byte, FullKey>(ref arr[index * GetKeySize()]).value;

        /// <summary>
        /// A key set from a time and a value only is a linear key with flat tangents.
        /// </summary>
        public void SetKey(int index, TimeLong time, float value)
        {
            ref FullKey key = ref Key(index);
            key.timestamp = time;
            key.value = value;
            // These zero slopes with Linear type come back from ReadKeyInfo as tangents (1, 0).
            key.tanInSlope = 0;
            key.tanOutSlope = 0;
            key.tanInType = TangentType.Linear;
            key.tanOutType = TangentType.Linear;
            key.linearInterpolation = 1;
        }

        public void SetKeyValue(int index, float value) => Key(index).value = value;

        public void AddKeyValue(int index, float value) => Key(index).value += value;

        public void GetKeyInfo(int index, out TimeLong time, out float value)
        {
            ref FullKey key = ref Key(index);
            time = key.timestamp;
            value = key.value;
        }

        public void GetKeyInfo(int index, ref KeyInfo info) => ReadKeyInfo(ref Key(index), index, ref info);

        /// <summary>
        /// Handing tangents out as (1, slope) lets them survive a round trip through WriteKeyInfo
        /// unchanged.
        /// </summary>
        private static void ReadKeyInfo(ref FullKey key, int index, ref KeyInfo info)
        {
            info.index = index;
            info.time = key.timestamp;
            info.value = key.value;
            info.linearInterpolation = key.linearInterpolation != 0;
            info.tanIn.Set(1, key.tanInSlope, key.tanInType);
            info.tanOut.Set(1, key.tanOutSlope, key.tanOutType);
        }

        /// <summary>
        /// Only the ratio of each tangent is kept. A tangent (2, 3) is stored as slope 1.5 and
        /// reads back as (1, 1.5). info.index is not written.
        /// </summary>
        private static void WriteKeyInfo(ref FullKey key, ref KeyInfo info)
        {
            key.timestamp = info.time;
            key.value = info.value;
            key.linearInterpolation = (byte)(info.linearInterpolation ? 1 : 0);
            key.tanInType = info.tanIn.type;
            key.tanOutType = info.tanOut.type;
            key.tanInSlope = Slope(info.tanIn);
            key.tanOutSlope = Slope(info.tanOut);
        }

        /// <summary>
        /// A tangent with x of 0 is stored as slope 0 rather than being divided by zero.
        /// </summary>
        private static float Slope(Tangent tangent) => tangent.x == 0 ? 0 : tangent.y / tangent.x;

        public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            for (int i = 0; i < length; i++)
                ReadKeyInfo(ref Key(i + startIndex), i + startIndex, ref keyInfos[i]);
        }

        public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            for (int i = 0; i < indices.Length; i++)
                ReadKeyInfo(ref Key(indices[i]), indices[i], ref keyInfos[i]);
        }

        public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            for (int i = 0; i < indices.Length; i++)
                keyInfos[i].time = Key(indices[i]).timestamp;
        }

        public void SetKeyInfo(int index, ref KeyInfo info) => WriteKeyInfo(ref Key(index), ref info);

        /// <summary>
        /// keyInfos[i] is written to key startIndex + i.
        /// </summary>
        public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            for (int i = 0; i < length; i++)
                WriteKeyInfo(ref Key(i + startIndex), ref keyInfos[i]);
        }

        public void SetKeyTime(int index, TimeLong time) => Key(index).timestamp = time;

        public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut)
        {
            ref FullKey key = ref Key(index);
            tanIn = new Tangent { type = key.tanInType, x = 1, y = key.tanInSlope };
            tanOut = new Tangent { type = key.tanOutType, x = 1, y = key.tanOutSlope };
        }

        public void AddKeyTime(int index, TimeLong offsetTime)
        {
            ref FullKey key = ref Key(index);
            key.timestamp = key.timestamp + offsetTime;
        }

        /// <summary>
        /// Sorts the first keyCount keys by ticks and writes them back in place.
        /// </summary>
        public void Sort()
        {
            // Sorts a copy, because the keys live inside a byte array, and copies the result back.
            // Slots past keyCount are left untouched. Array.Sort is not stable, so keys with equal
            // ticks may change places.
            Span<FullKey> keys = MemoryMarshal.Cast<byte, FullKey>(_curveModel.keys.AsSpan()).Slice(0, _curveModel.keyCount);
            FullKey[] sortedKeys = keys.ToArray();
            Array.Sort(sortedKeys, Comparer<FullKey>.Create((a, b) => a.timestamp.GetTicks().CompareTo(b.timestamp.GetTicks())));
            sortedKeys.AsSpan().CopyTo(keys);
        }

        /// <summary>
        /// Returns the first index in L..R whose time is at or after searchTime, or -1 when the
        /// curve is empty. With key times 0, 1, 2, 3, L = 0, R = 3 and a search for 1.5: mid 1 is
        /// earlier, so L becomes 1; mid 2 is not, so R becomes 2; the loop ends and 2 is returned.
        /// A search for exactly 1 returns 1.
        /// </summary>
        public int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R)
        {
            if (_curveModel.keyCount == 0)
                return -1;

            if (searchTime <= GetKeyTime(L))
                return L;

            if (searchTime >= GetKeyTime(R))
                return R;

            // Invariant: key L is before searchTime and key R is at or after it.
            while (R - L > 1)
            {
                int mid = (L + R) / 2;
                if (GetKeyTime(mid) < searchTime)
                    L = mid;
                else
                    R = mid;
            }

            return R;
        }

        public double CalculateSamplingRate()
        {
            int keyCount = _curveModel.keyCount;
            // A rate needs at least two key times, so 0 stands for "unknown".
            if (keyCount < 2)
                return 0;

            TimeLong first = GetKeyTime(0);
            // Key 0 is always in the window. Later keys join while their distance from key 0
            // passes the comparison with 5, so if key 1 fails it, a single timestamp is passed on.
            int windowCount = 1;
            while (windowCount < keyCount && GetKeyTime(windowCount) - first <= 5)
                windowCount++;

            Span<double> timestamps = new double[windowCount];
            for (int i = 0; i < windowCount; i++)
                timestamps[i] = GetKeyTime(i).GetSecondsDouble();

            return FCurveUtils.CalculateSamplingRate(timestamps);
        }
    }
}
