using System.Runtime.InteropServices;
using EntityTypes;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// 24 byte key: a TimeLong timestamp, a float value, the in and out tangent slopes (value per
    /// second) and their tangent types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FullKey
    {
        public TimeLong timestamp;
        public float value;
        public float tanInSlope;
        public float tanOutSlope;
        public TangentType tanInType;
        public TangentType tanOutType;
        public byte linearInterpolation;
        private byte _reserved;
    }
}
