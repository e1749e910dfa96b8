/*
 * Wraps one reflected field of a given owner object as a deep accessor, reading and writing
 * through FieldInfo and taking attributes from the field's metadata. When the owner is a boxed
 * struct held by a parent accessor, a write changes only that box, so SetValue hands the box back
 * to the parent. Each parent does the same in turn, so the change climbs through nested structs
 * until it reaches a holder that is not a struct.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Entities.Helper;

namespace Entities.Reflection {
    public class FieldDeepAccessor : IDeepAccessor {
        private FieldInfo _field;
        private object _owner;
        private IDeepAccessor _parent;

        public FieldDeepAccessor(object owner, FieldInfo info) {
            _owner = owner;
            _field = info;
        }

        public FieldDeepAccessor(object owner, FieldInfo info, IDeepAccessor parent) : this(owner, info) {
            _parent = parent;
        }

        public object GetOwner() => _owner;

        public object GetValue() => _field.GetValue(_owner);

        public void SetValue(object value) {
            _field.SetValue(_owner, value);
            // Worked example: a class holds a struct Pos in a field, and Pos has a field X. The X
            // accessor's owner is a boxed copy of Pos, so setting X alters only the box, and the
            // parent Pos accessor then stores that box back into the class.
            if (_parent != null) {
                if (_parent.isStruct) {
                    _parent.SetValue(GetOwner());
                }
            }
        }

        public IEnumerable<T> GetCustomAttributes<T>(bool inherit) where T : Attribute {
            return _field.GetCustomAttributes<T>(false);
        }

        public IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) {
            // Passes this accessor as the parent, so writes made on the child can flow back here.
            return DeepAccessorFactory.Create(this, accessorName, bindingFlags);
        }

        public AttributeType GetCustomAttribute<AttributeType>(bool inherit) where AttributeType : Attribute {
            return _field.GetCustomAttribute<AttributeType>(inherit);
        }

        public bool IsAttributeDefined<AttributeType>(bool inherit) where AttributeType : Attribute {
            return _field.IsDefined(typeof(AttributeType), inherit);
        }

        public bool isStruct {
            get {
                // as interface could be boxed value types, able to modifier.
                if (AccessorType.IsInterface) {
                    var v = GetValue();
                    if (v != null) {
                        var vType = v.GetType();
                        return vType.IsStruct();
                    }

                    // A null value has no runtime type, so it counts as not a struct and children
                    // never write back through it.
                    return false;
                }
                return AccessorType.IsStruct();
            }
        }

        public string Name => _field.Name;

        public Type AccessorType => _field.FieldType;

        public IDeepAccessor Parent => _parent;
    }
}
