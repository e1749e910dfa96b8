/*
 * Serializable property with a name and a group label. MessagePack resolves the concrete type from
 * union tag 0 for float and tag 1 for bool. Subclasses report the value and its runtime type as
 * object.
 */
using System;
using Entities.Animation.Actions;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog.Context;

namespace Entities.Animation.CustomProperties
{
    [MessagePackObject]
    [Union(0, typeof(FloatCustomProperty))]
    [Union(1, typeof(BoolCustomProperty))]
    public abstract class BaseCustomProperty
    {
        [Key("name")]
        [ExposedPropertyAttribute("Name", false, false)]
        public string name;

        [Key("group")]
        [ExposedPropertyAttribute("Group", false, false)]
        public string group;

        public abstract Type GetValueType();

        public abstract object GetValue();
    }
}
