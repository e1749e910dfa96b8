namespace Entities.Reflection
{
    /// <summary>
    /// An object that resolves its own named values instead of being read through reflection.
    /// </summary>
    public interface IPropertyAccessor
    {
        object GetValue(string path);

        void SetValue(string path, object value);
    }
}
