/*
 * Adds the typed, serialized value to rotational keys. Both SetValue overloads assign the value
 * and then raise onKeyChange. The object overload casts first, so a wrong type throws before
 * anything changes. IsValueEqual(object) casts and defers to the abstract typed comparison that
 * each subclass supplies.
 */
using System;
using MessagePack;
using System.Numerics;

namespace Entities.Animation.Keys.RotationalKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public abstract class TypedRotationalCurveKey<ValueType> : RotationalCurveKey
    {
        [Key("value")]
        public ValueType value { get; protected set; }

        public TypedRotationalCurveKey(Quaternion time, ValueType value) : base(time)
        {
            this.value = value;
        }

        public override object GetValue()
        {
            return value;
        }

        public override void SetValue(object value)
        {
            this.value = (ValueType)value;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }

        internal void SetValue(ValueType newValue)
        {
            value = newValue;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }

        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((ValueType)value);
        }

        protected abstract bool IsValueEqual(ValueType value);
    }
}
