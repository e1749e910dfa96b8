using System;
using System.Runtime.InteropServices;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// A half-precision (16 bit) float stored in place inside a key's bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HalfValue
    {
        private ushort _bits;

        public void Set(float value) => _bits = BitConverter.HalfToUInt16Bits((Half)value);

        public static explicit operator float(HalfValue half) => (float)BitConverter.UInt16BitsToHalf(half._bits);
    }
}
