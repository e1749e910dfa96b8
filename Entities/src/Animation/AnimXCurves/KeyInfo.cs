using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// A key of a float curve in its full form, whatever layout the curve stores it in.
    /// </summary>
    [MessagePackObject]
    public struct KeyInfo
    {
        [Key(0)] public TimeLong time;
        [Key(1)] public float value;
        [Key(2)] public Tangent tanIn;
        [Key(3)] public Tangent tanOut;
        [Key(4)] public bool linearInterpolation;
        [Key(5)] public int index;

        /// <summary>
        /// A key that refers to no key of a curve
        /// </summary>
        public static KeyInfo invalid = new KeyInfo { index = -1 };
    }
}
