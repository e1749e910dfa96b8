/*
 * Time key whose value is itself a Time; it is union tag 6 and is what LinearTimeTimeCurve
 * creates. Equality relies on the == operator of the Time type.
 */
using EntityTypes;
using MessagePack;
using System;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class TimeTimeKey : TypedTimeCurveKey<Time>
    {
        public TimeTimeKey(Time time, Time value) : base(time, value)
        {
        }

        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((Time)value);
        }

        private bool IsValueEqual(Time value)
        {
            return this.value == value;
        }
    }
}
