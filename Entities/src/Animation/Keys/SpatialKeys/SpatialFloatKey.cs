/*
 * Spatial key with a float value; it is union tag 0. IsValueEqual unboxes to float, throwing for
 * other types, and uses exact equality, so NaN never equals itself.
 */
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class SpatialFloatKey : TypedSpatialCurveKey<float>
    {
        public SpatialFloatKey(Vector3 time, float value) : base(time, value)
        {
        }

        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((float)value);
        }

        private bool IsValueEqual(float value)
        {
            return this.value == value;
        }
    }
}
