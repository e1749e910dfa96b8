/*
 * Stores four bytes per key: the float value itself, at byte index * 4, read and written in place
 * through Unsafe.As. Values keep full float precision, and key times follow from BaseSampledCurve.
 */
using System;
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Private
{
    // 4 byte keys
    public class SampledCurve : BaseSampledCurve
    {
        public SampledCurve(IFCurveModel curveModel) : base(curveModel)
        {
        }

        public override CurveKeyType keyType => CurveKeyType.SAMPLED;

        public override int GetKeySize() => 4;

        protected override float ReadValue(Span<byte> arr, int index) => Unsafe.As<byte, float>(ref arr[index * 4]);

        protected override void WriteValue(int index, float value) => Unsafe.As<byte, float>(ref _curveModel.keys[index * 4]) = value;
    }
}
