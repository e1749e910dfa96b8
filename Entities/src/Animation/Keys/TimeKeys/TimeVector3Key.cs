/*
 * Time key with a Vector3 value; it is union tag 2. IsValueEqual requires a boxed Vector3 and
 * matches only when X, Y and Z are each exactly equal.
 */
using EntityTypes;
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class TimeVector3Key : TypedTimeCurveKey<Vector3>
    {
        public TimeVector3Key(Time time, Vector3 value) : base(time, value)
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
