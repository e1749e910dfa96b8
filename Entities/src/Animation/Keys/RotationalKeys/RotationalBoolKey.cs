/*
 * Key positioned by a quaternion that holds a bool and compares it with plain equality; it is
 * union tag 0 among rotational keys.
 */
using System;
using System.Numerics;

namespace Entities.Animation.Keys.RotationalKeys
{
    [Obsolete("Use AnimX version instead.")]
    public class RotationalBoolKey : TypedRotationalCurveKey<Boolean>
    {
        public RotationalBoolKey(Quaternion time, Boolean value): base(time, value)
        {

        }

        protected override bool IsValueEqual(bool value)
        {
            return this.value == value;
        }
    }

}
