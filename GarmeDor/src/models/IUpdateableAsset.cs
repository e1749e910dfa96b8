namespace GarmeDor.models
{
    /// <summary>
    /// An asset that takes over another instance's state in place.
    /// </summary>
    public interface IUpdateableAsset<T>
    {
        void UpdateFrom(T value);
    }
}
