/*
 * Node for one element of a list-typed member. The element is addressed by index on the list
 * object itself, not on the object that owns the member. Values go through the list's indexer.
 */
using System;
using System.Reflection;

namespace Entities.Helper
{
    public class ListMemberInfo : HierarchyMemberInfo
    {
        /// <summary>
        /// Indexer accessors are looked up once, on the list's runtime type, and reused by every
        /// GetValue and SetValue call.
        /// </summary>
        MethodInfo getMethod, setMethod;

        public int index { get; private set; }

        public ListMemberInfo(MemberInfo memberInfo, object instance, int index)
        {
            this.instance = instance;
            this.member = memberInfo;
            this.index = index;

            // The check uses the member's declared type, which must be a non-string IEnumerable.
            // The instance argument is expected to be the list value itself, since the indexer is
            // looked up on its type.
            if (!IsCollection())
                throw new Exception("Member not a list");

            Type type = instance.GetType();
            getMethod = type.GetMethod("get_Item");
            setMethod = type.GetMethod("set_Item");
        }

        public override object GetValue()
        {
            return getMethod.Invoke(instance, new object[] { index });
        }
        public override void SetValue(object value)
        {
            setMethod.Invoke(instance, new object[] { index, value });
        }

        /// <summary>
        /// Reports the element's runtime type rather than the declared element type, so it requires
        /// a non-null element at the index.
        /// </summary>
        public override Type GetValueType() => GetValue().GetType();

        /// <summary>
        /// Appends the index to the member name, e.g. "items[3]". GetPath then produces
        /// "owner.items.items[3]" because the parent node carries the member name too.
        /// </summary>
        public override string name => $"{member.Name}[{index}]";

        public override string ToString()
        {
            return $"Instance:{instance} | Member:{member.Name} | Type:{GetValueType()}";
        }
    }
}
