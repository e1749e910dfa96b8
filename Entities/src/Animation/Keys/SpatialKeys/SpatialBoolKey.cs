/*
 * Spatial key holding a bool; it is union tag 3. The object overload unboxes to bool, which throws
 * InvalidCastException for any other type, before comparing.
 */
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class SpatialBoolKey : TypedSpatialCurveKey<Boolean>
    {
        public SpatialBoolKey(Vector3 time, Boolean value): base(time, value)
        {

        }

        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((bool)value);
        }

        private bool IsValueEqual(bool value)
        {
            return this.value == value;
        }
    }

}
