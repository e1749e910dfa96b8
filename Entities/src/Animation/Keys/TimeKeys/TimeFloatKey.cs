/*
 * Time key with a float value; it is union tag 0. The comparison casts the boxed argument to
 * float, throwing for other types, and uses exact equality.
 */
using EntityTypes;
using MessagePack;
using System;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class TimeFloatKey : TypedTimeCurveKey<float>
    {
        public TimeFloatKey(Time time, float value) : base(time, value)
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
