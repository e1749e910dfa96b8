using System.Runtime.InteropServices;
using EntityTypes;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// 6 byte key: a float Time timestamp and a half value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SmallHalfKey
    {
        public Time timestamp;
        public HalfValue value;
    }
}
