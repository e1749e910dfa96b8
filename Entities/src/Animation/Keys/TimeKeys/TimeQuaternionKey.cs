/*
 * Time key with a Quaternion value; it is union tag 1. The comparison is exact on all four
 * components, so a rotation and its negated quaternion count as different values.
 */
using EntityTypes;
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class TimeQuaternionKey : TypedTimeCurveKey<Quaternion>
    {
        public TimeQuaternionKey(Time time, Quaternion value) : base(time, value)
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
