/*
 * Node for a field or property read directly from the object that owns it. Reads and writes pass
 * the stored member and instance to ReflectionHelper, so they follow its field and property rules.
 */
using System.Reflection;

namespace Entities.Helper
{
    public class InstanceMemberInfo : HierarchyMemberInfo
    {
        public InstanceMemberInfo(MemberInfo memberInfo, object instance)
        {
            this.instance = instance;
            this.member = memberInfo;
        }

        public override object GetValue() => ReflectionHelper.GetValue(member, instance);
        public override void SetValue(object value) => ReflectionHelper.SetValue(member, instance, value);

        public override string ToString()
        {
            return $"Instance:{instance} | Member:{member.Name} | Type:{GetValueType()}";
        }
    }
}
