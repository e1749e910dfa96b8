/*
 * Time key with an int value; it is union tag 7. A boxed long or float passed to IsValueEqual
 * throws InvalidCastException, because unboxing needs the exact type.
 */
using EntityTypes;
using MessagePack;
using System;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class TimeIntKey : TypedTimeCurveKey<int>
    {
        public TimeIntKey(Time time, int value) : base(time, value)
        {
        }

        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((int)value);
        }

        private bool IsValueEqual(int value)
        {
            return this.value == value;
        }
    }
}
