/*
 * Adapts an IPropertyAccessor to IDeepAccessor by forwarding value reads and writes under one
 * fixed string key. DeepAccessorFactory creates it when the owner implements IPropertyAccessor.
 * Only value access, GetOwner and isStruct work; every reflection member throws
 * NotSupportedException. As a result, asking the factory for a child of this accessor fails as
 * soon as it reads AccessorType.
 */
using System;
using System.Reflection;

namespace Entities.Reflection
{

    public class CustomDeepAccessor : IDeepAccessor
    {
        IPropertyAccessor _accessor;
        string _accessorKey;

        public CustomDeepAccessor(IPropertyAccessor info, string accessorKey)
        {
            _accessor = info;
            _accessorKey = accessorKey;
        }

        public object GetValue()
        {
            return _accessor.GetValue(_accessorKey);
        }

        /// <summary>
        /// The owner is the adapted accessor itself, not an object that holds it.
        /// </summary>
        public object GetOwner()
        {
            return _accessor;
        }

        public void SetValue(object value)
        {
            _accessor.SetValue(_accessorKey, value);
        }

        public System.Collections.Generic.IEnumerable<T> GetCustomAttributes<T>(bool inherit) where T : Attribute
        {
            throw new NotSupportedException();
        }

        public IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        {
            throw new NotSupportedException();
        }

        public AttributeType GetCustomAttribute<AttributeType>(bool inherit) where AttributeType : Attribute
        {
            throw new NotSupportedException();
        }

        public bool IsAttributeDefined<AttributeType>(bool inherit) where AttributeType : Attribute
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reported as a non-struct value.
        /// </summary>
        public bool isStruct => false;

        public string Name => throw new NotSupportedException();

        public Type AccessorType => throw new NotSupportedException();

        public IDeepAccessor Parent => throw new NotSupportedException();
    }
}
