using System.Reflection;

namespace Entities.Helper
{
    /// <summary>
    /// A member together with the object it is read from and written to.
    /// </summary>
    public interface IMemberInfo
    {
        MemberInfo member { get; }

        object GetValue();

        void SetValue(object value);
    }
}
