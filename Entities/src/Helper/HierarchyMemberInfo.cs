/*
 * Models one node in a tree of reflected members. Each node pairs a field or property with the
 * object that owns it, links to its parent node and holds child nodes. Subclasses decide how the
 * value is read and written.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Entities.Helper
{
    public abstract class HierarchyMemberInfo : IMemberInfo
    {
        public HierarchyMemberInfo parent { get; set; }
        public MemberInfo member { get; protected set; }
        public object instance { get; protected set; }

        public abstract object GetValue();
        public abstract void SetValue(object value);

        /// <summary>
        /// Virtual so a node can report a more specific type. The base version returns the member's
        /// declared type.
        /// </summary>
        public virtual Type GetValueType() => ReflectionHelper.GetObjectType(member);
        /// <summary>
        /// These checks always use the member's declared type, not the overridable GetValueType.
        /// For a list element node they therefore describe the list member, not the element.
        /// </summary>
        public bool IsPrimitiveType() => ReflectionHelper.IsPrimitiveType(member);
        public bool IsClass() => ReflectionHelper.IsClass(member);
        public bool IsCustomClass() => ReflectionHelper.IsCustomClass(member);
        public bool IsCollection() => ReflectionHelper.IsCollection(member);

        public virtual string name => member.Name;

        /// <summary>
        /// Recurses up the parent chain and joins the names with dots. For example, a node named
        /// "items[2]" under a node named "inventory" yields "inventory.items[2]". A root node
        /// returns only its own name.
        /// </summary>
        public string GetPath()
        {
            if (parent != null)
                return parent.GetPath() + "." + name;
            else return name;
        }

        public List<HierarchyMemberInfo> children { get; set; } = new List<HierarchyMemberInfo>();
    }
}
