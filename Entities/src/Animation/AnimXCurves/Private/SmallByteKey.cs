using System.Runtime.InteropServices;
using EntityTypes;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// 5 byte key: a float Time timestamp and a byte value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SmallByteKey
    {
        public Time timestamp;
        public byte value;
    }
}
