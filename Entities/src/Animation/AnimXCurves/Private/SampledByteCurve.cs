/*
 * Stores one byte per key at keys[index]. Values are cast to byte when written, so fractions are
 * lost, and keys are reported with step tangents and without linear interpolation.
 */
using System;

namespace Entities.Animation.AnimXCurves.Private
{
    // 1 byte keys, values 0 to 255 held as steps
    public class SampledByteCurve : BaseSampledCurve
    {
        public SampledByteCurve(IFCurveModel curveModel) : base(curveModel)
        {
        }

        public override CurveKeyType keyType => CurveKeyType.SAMPLED_BYTE;

        public override int GetKeySize() => 1;

        protected override bool linearInterpolation => false;

        protected override float ReadValue(Span<byte> arr, int index) => arr[index];

        protected override void WriteValue(int index, float value) => _curveModel.keys[index] = (byte)value;
    }
}
