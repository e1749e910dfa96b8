/*
 * Rotational key holding a float; it is union tag 3.
 */
using System;
using System.Numerics;

namespace Entities.Animation.Keys.RotationalKeys
{
    [Obsolete("Use AnimX version instead.")]
    public class RotationalFloatKey : TypedRotationalCurveKey<float>
    {
        public RotationalFloatKey(Quaternion time, float value) : base(time, value)
        {
        }

        /// <summary>
        /// Repeats the base step of casting and then comparing; a non-float argument throws
        /// InvalidCastException, and equality is exact.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((float)value);
        }

        protected override bool IsValueEqual(float value)
        {
            return this.value == value;
        }
    }
}
