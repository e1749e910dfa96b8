using EntityTypes;
using System;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// Curve control over keys that store a value only. Key i lies at the model's start time plus
    /// i sampling periods, so times are never stored: setting the time of key 0 moves the start,
    /// the times of other keys follow from it.
    /// </summary>
    public abstract class BaseSampledCurve : IFCurveControl
    {
        protected readonly IFCurveModel _curveModel;

        protected BaseSampledCurve(IFCurveModel curveModel)
        {
            _curveModel = curveModel;
        }

        public abstract CurveKeyType keyType { get; }

        public abstract int GetKeySize();

        /// <summary>
        /// Reads the value of key index from a key buffer
        /// </summary>
        protected abstract float ReadValue(Span<byte> arr, int index);

        /// <summary>
        /// Writes the value of key index into the model's buffer
        /// </summary>
        protected abstract void WriteValue(int index, float value);

        /// <summary>
        /// False for layouts that only hold steps (byte values)
        /// </summary>
        protected virtual bool linearInterpolation => true;

        public TimeLong GetKeyTime(int index)
        {
            if (index <= 0 || _curveModel.samplingRate <= 0)
                return _curveModel.offsetStartTime;

            return _curveModel.offsetStartTime + new TimeLong(index, _curveModel.samplingRate);
        }

        public float GetKeyValue(int index) => ReadValue(_curveModel.keys, index);

        public float GetArrayKeyValue(byte[] arr, int index) => ReadValue(arr, index);

        public float GetArrayKeyValue(Span<byte> arr, int index) => ReadValue(arr, index);

        public void SetKey(int index, TimeLong time, float value)
        {
            SetKeyTime(index, time);
            WriteValue(index, value);
        }

        public void SetKeyValue(int index, float value) => WriteValue(index, value);

        public void AddKeyValue(int index, float value) => WriteValue(index, GetKeyValue(index) + value);

        public void GetKeyInfo(int index, out TimeLong time, out float value)
        {
            time = GetKeyTime(index);
            value = GetKeyValue(index);
        }

        public void GetKeyInfo(int index, ref KeyInfo info)
        {
            info.index = index;
            info.time = GetKeyTime(index);
            info.value = GetKeyValue(index);
            info.linearInterpolation = linearInterpolation;
            if (!linearInterpolation)
            {
                info.tanIn.type = TangentType.Step;
                info.tanOut.type = TangentType.Step;
            }
        }

        public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            for (int i = 0; i < length; i++)
                GetKeyInfo(i + startIndex, ref keyInfos[i]);
        }

        public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            for (int i = 0; i < indices.Length; i++)
                GetKeyInfo(indices[i], ref keyInfos[i]);
        }

        public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            for (int i = 0; i < indices.Length; i++)
                keyInfos[i].time = GetKeyTime(indices[i]);
        }

        public void SetKeyInfo(int index, ref KeyInfo info) => SetKey(index, info.time, info.value);

        public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            for (int i = 0; i < length; i++)
                SetKey(i + startIndex, keyInfos[i].time, keyInfos[i].value);
        }

        /// <summary>
        /// Only the time of key 0 is held (as the start time); other keys keep their sampled times.
        /// </summary>
        public void SetKeyTime(int index, TimeLong time)
        {
            if (index == 0)
                _curveModel.offsetStartTime = time;
        }

        public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut)
        {
            tanIn = Tangent.zero;
            tanOut = Tangent.zero;
        }

        /// <summary>
        /// Offsetting key 0 moves the whole curve, so offsetting every key in turn moves it once.
        /// </summary>
        public void AddKeyTime(int index, TimeLong offsetTime)
        {
            if (index == 0)
                _curveModel.offsetStartTime = _curveModel.offsetStartTime + offsetTime;
        }

        /// <summary>
        /// Sampled keys are always in time order.
        /// </summary>
        public void Sort()
        {
        }

        /// <summary>
        /// The index is computed from the sampling rate. A match or a time between two keys
        /// returns the later key, and -1 means the curve is empty.
        /// </summary>
        public int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R)
        {
            if (_curveModel.keyCount == 0)
                return -1;

            if (searchTime <= GetKeyTime(L))
                return L;

            if (searchTime >= GetKeyTime(R))
                return R;

            double position = (searchTime - _curveModel.offsetStartTime).GetSecondsDouble() * _curveModel.samplingRate;
            int index = Math.Clamp((int)Math.Ceiling(position), L + 1, R);

            // Rounding of the computed position is corrected against the key times.
            while (index > L + 1 && GetKeyTime(index - 1) >= searchTime)
                index--;
            while (index < R && GetKeyTime(index) < searchTime)
                index++;

            return index;
        }

        public double CalculateSamplingRate() => _curveModel.samplingRate;
    }
}
