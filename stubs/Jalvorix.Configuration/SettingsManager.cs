// Stands in for the Jalvorix.Configuration library (application settings); written from its callers.
namespace Jalvorix.Configuration
{
    /// <summary>
    /// Holds the settings the application reads. Until the start names a settings file with
    /// <see cref="Load"/>, every key gives its default.
    /// </summary>
    public static class SettingsManager
    {
        public static ISettings Current { get; private set; } = new JsonSettings();

        /// <summary>
        /// Reads the settings from the JSON file at <paramref name="path"/>; a missing file gives
        /// the defaults.
        /// </summary>
        public static void Load(string path) => Current = JsonSettings.FromFile(path);
    }
}
