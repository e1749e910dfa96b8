// Stands in for the Jalvorix.Configuration library (application settings); written from its callers.
namespace Jalvorix.Configuration
{
    /// <summary>
    /// Read access to the application settings. A key that is absent, or whose value does not fit
    /// <typeparamref name="T"/>, gives <paramref name="defaultValue"/>.
    /// </summary>
    public interface ISettings
    {
        T GetValue<T>(string key, T defaultValue = default);
    }
}
