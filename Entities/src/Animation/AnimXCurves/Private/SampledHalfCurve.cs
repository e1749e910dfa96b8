/*
 * Stores two bytes per key at index * 2, read and written as HalfValue. Writing rounds the float
 * to half precision, so values can read back changed; for example, 0.1 comes back as about
 * 0.09998.
 */
using System;
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Private
{
    // 2 byte keys
    public class SampledHalfCurve : BaseSampledCurve
    {
        public SampledHalfCurve(IFCurveModel curveModel) : base(curveModel)
        {
        }

        public override CurveKeyType keyType => CurveKeyType.SAMPLED_HALF;

        public override int GetKeySize() => 2;

        protected override float ReadValue(Span<byte> arr, int index) => (float)Unsafe.As<byte, HalfValue>(ref arr[index * 2]);

        protected override void WriteValue(int index, float value) => Unsafe.As<byte, HalfValue>(ref _curveModel.keys[index * 2]).Set(value);
    }
}
