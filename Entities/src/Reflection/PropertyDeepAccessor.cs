/*
 * Wraps one reflected property of a given owner as a deep accessor, calling the property through
 * delegates built by TypedCallback instead of through PropertyInfo. The delegates are built once
 * for each pair of owner runtime type and PropertyInfo. They are kept in two static concurrent
 * caches shared by every instance, so later accessors for the same pair skip the reflection work.
 * Writes follow the same write-back rule as field accessors: after the set, a struct parent is
 * given the owner so the change reaches the real holder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Entities.Helper;

namespace Entities.Reflection {
    public class PropertyDeepAccessor : IDeepAccessor {
        private object _owner;
        private PropertyInfo _property;
        private IDeepAccessor _parent;
        private Func<object, object> getter;
        private Action<object, object> setter;

        /// <summary>
        /// The key includes the owner's runtime type as well as the property, because the
        /// delegate's target type comes from owner.GetType(), which may be a subclass of the
        /// declaring type.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, PropertyInfo), Func<object, object>> sharedMagicGetterCache = new ConcurrentDictionary<(Type, PropertyInfo), Func<object, object>>();
        private static readonly ConcurrentDictionary<(Type, PropertyInfo), Action<object, object>> sharedMagicSetterCache = new ConcurrentDictionary<(Type, PropertyInfo), Action<object, object>>();

        public PropertyDeepAccessor(object owner, PropertyInfo info) {
            _owner = owner;
            _property = info;
            // owner must not be null, because calling GetType on null throws
            // NullReferenceException.
            var type = owner.GetType();

            if (!sharedMagicGetterCache.TryGetValue((type, info), out getter)) {
                // Non-public getters are accepted; without one, getter stays null and GetValue
                // throws.
                var getMethod = info.GetGetMethod(true);
                if (getMethod != null) {
                    getter = TypedCallback.MagicGetMethod(type, getMethod);
                    // TryAdd may lose a race with another thread; this instance still uses the
                    // delegate it just built, and both delegates call the same method.
                    sharedMagicGetterCache.TryAdd((type, info), getter);
                }
            }

            if (!sharedMagicSetterCache.TryGetValue((type, info), out setter)) {
                // Follows the same pattern as the getter: a property with no setter leaves setter
                // null, and SetValue then throws NullReferenceException.
                var setMethod = info.GetSetMethod(true);
                if (setMethod != null) {
                    setter = TypedCallback.MagicSetMethod(type, setMethod, info.PropertyType);
                    sharedMagicSetterCache.TryAdd((type, info), setter);
                }
            }
        }

        public PropertyDeepAccessor(object owner, PropertyInfo info, IDeepAccessor parent) : this(owner, info) {
            _parent = parent;
        }

        public object GetOwner() => _owner;

        public object GetValue() => getter(_owner);

        public void SetValue(object value) {
            // If the owner or value cannot be cast, the delegate logs it and skips the set, but
            // the parent write-back below still runs.
            setter(_owner, value);
            if (_parent != null) {
                if (_parent.isStruct) {
                    _parent.SetValue(GetOwner());
                }
            }
        }

        public IEnumerable<T> GetCustomAttributes<T>(bool inherit) where T : Attribute {
            return _property.GetCustomAttributes<T>(false);
        }

        public IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) {
            return DeepAccessorFactory.Create(this, accessorName, bindingFlags);
        }

        public AttributeType GetCustomAttribute<AttributeType>(bool inherit) where AttributeType : Attribute {
            return _property.GetCustomAttribute<AttributeType>(inherit);
        }

        public bool IsAttributeDefined<AttributeType>(bool inherit) where AttributeType : Attribute {
            return _property.IsDefined(typeof(AttributeType), inherit);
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
                    return false;
                }
                return AccessorType.IsStruct();
            }
        }

        public string Name => _property.Name;

        public Type AccessorType => _property.PropertyType;

        public IDeepAccessor Parent => _parent;
    }
}
