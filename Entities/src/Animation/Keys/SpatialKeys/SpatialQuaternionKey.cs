/*
 * Spatial key with a Quaternion value; it is union tag 1. Equality is exact per component, so a
 * quaternion and its negation, which describe the same rotation, compare unequal.
 */
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class SpatialQuaternionKey : TypedSpatialCurveKey<Quaternion>
    {
        public SpatialQuaternionKey(Vector3 time, Quaternion value) : base(time, value)
        {
        }

        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((Quaternion)value);
        }

        private bool IsValueEqual(Quaternion value)
        {
            return this.value == value;
        }
    }
}
