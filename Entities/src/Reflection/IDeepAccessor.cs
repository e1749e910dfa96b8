using System;
using System.Collections.Generic;
using System.Reflection;

namespace Entities.Reflection
{
    /// <summary>
    /// Reads and writes one member of an object reached through a chain of accessors
    /// (<see cref="Parent"/> is the accessor of the owning member, null at the root).
    /// </summary>
    public interface IDeepAccessor
    {
        IDeepAccessor Parent { get; }

        bool isStruct { get; }

        string Name { get; }

        Type AccessorType { get; }

        IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        AttributeType GetCustomAttribute<AttributeType>(bool inherit = true) where AttributeType : Attribute;

        IEnumerable<AttributeType> GetCustomAttributes<AttributeType>(bool inherit) where AttributeType : Attribute;

        bool IsAttributeDefined<AttributeType>(bool inherit) where AttributeType : Attribute;

        object GetOwner();

        object GetValue();

        void SetValue(object value);
    }
}
