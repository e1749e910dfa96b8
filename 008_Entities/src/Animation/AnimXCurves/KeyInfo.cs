using EntityTypes;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// A key of a float curve in its full form, whatever layout the curve stores it in.
    /// </summary>
    public struct KeyInfo
    {
        public TimeLong time;
        public float value;
        public Tangent tanIn;
        public Tangent tanOut;
        public bool linearInterpolation;
        public int index;

        /// <summary>
        /// A key that refers to no key of a curve
        /// </summary>
        public static KeyInfo invalid = new KeyInfo { index = -1 };
    }
}
