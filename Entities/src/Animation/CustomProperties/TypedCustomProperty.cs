/*
 * Supplies the typed value field, serialized under "value", and implements both base getters.
 * GetValue boxes the value when ValueType is a value type.
 */
using Entities.Animation.Actions;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog.Context;
using System;

namespace Entities.Animation.CustomProperties
{
    [MessagePackObject]
    public abstract class TypedCustomProperty<ValueType> : BaseCustomProperty
    {
        [Key("value")]
        [ExposedPropertyAttribute("Value", false, false)]
        public ValueType value;

        public override Type GetValueType() => typeof(ValueType);

        public override object GetValue() => value;
    }
}
