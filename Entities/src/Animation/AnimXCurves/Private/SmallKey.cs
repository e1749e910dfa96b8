using System.Runtime.InteropServices;
using EntityTypes;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// 12 byte key: a TimeLong timestamp and a float value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SmallKey
    {
        public TimeLong timestamp;
        public float value;
    }
}
