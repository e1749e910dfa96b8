/*
 * Rotational key with a Quaternion value. Equality uses the exact per-component Quaternion
 * operator, so q and -q count as different.
 */
using System;
using System.Numerics;

namespace Entities.Animation.Keys.RotationalKeys
{
    [Obsolete("Use AnimX version instead.")]
    public class RotationalQuaternionKey : TypedRotationalCurveKey<Quaternion>
    {
        public RotationalQuaternionKey(Quaternion time, Quaternion value) : base(time, value)
        {
        }

        protected override bool IsValueEqual(Quaternion value)
        {
            return this.value == value;
        }
    }
}
