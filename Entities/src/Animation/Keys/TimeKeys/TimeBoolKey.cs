/*
 * Time key holding a bool; it is union tag 3 among the time keys. IsValueEqual unboxes its
 * argument to bool, which throws for any other type, and then compares.
 */
using EntityTypes;
using MessagePack;
using System;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class TimeBoolKey : TypedTimeCurveKey<Boolean>
    {
        public TimeBoolKey(Time time, Boolean value): base(time, value)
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
