/*
 * Typed value storage for Time keys, serialized under "value". The object SetValue casts and
 * forwards to the typed one, so both paths assign the value and then raise onKeyChange, and a
 * wrong type throws before any change. GetValue boxes value types.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public abstract class TypedTimeCurveKey<ValueType> : TimeCurveKey
    {
        [Key("value")]
        public ValueType value { get; protected set; }

        public TypedTimeCurveKey(Time time, ValueType value) : base(time)
        {
            this.value = value;
        }

        public override object GetValue()
        {
            return value;
        }

        public override void SetValue(object value)
        {
            SetValue((ValueType)value);
        }

        internal void SetValue(ValueType newValue)
        {
            value = newValue;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }
    }
}
