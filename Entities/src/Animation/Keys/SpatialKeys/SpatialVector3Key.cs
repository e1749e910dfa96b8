/*
 * Spatial key whose value is a Vector3; it is union tag 2. The boxed argument must be a Vector3 or
 * the cast throws, and all three components must match exactly.
 */
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class SpatialVector3Key : TypedSpatialCurveKey<Vector3>
    {
        public SpatialVector3Key(Vector3 time, Vector3 value) : base(time, value)
        {
        }

        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((Vector3)value);
        }

        private bool IsValueEqual(Vector3 value)
        {
            return this.value == value;
        }
    }
}
