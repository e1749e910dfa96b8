// Stands in for the Jalvorix.Configuration library (application settings); written from its callers.
using System;
using System.IO;
using System.Text.Json;

namespace Jalvorix.Configuration
{
    /// <summary>
    /// Settings held in a JSON document. A key is looked up whole first; otherwise it is split at
    /// ':' or '.' and followed into nested objects, so "Debug:DisableSyncing",
    /// "Debug.DisableSyncing" and { "Debug": { "DisableSyncing": true } } all meet.
    /// </summary>
    public class JsonSettings : ISettings
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private readonly JsonElement? _root;

        public JsonSettings() { }

        public JsonSettings(string json)
        {
            if (!string.IsNullOrWhiteSpace(json))
                _root = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).RootElement.Clone();
        }

        public static JsonSettings FromFile(string path) =>
            !string.IsNullOrEmpty(path) && File.Exists(path) ? new JsonSettings(File.ReadAllText(path)) : new JsonSettings();

        public T GetValue<T>(string key, T defaultValue = default)
        {
            if (_root == null || key == null || !TryFind(_root.Value, key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
                return defaultValue;
            try
            {
                if (value.ValueKind == JsonValueKind.String && typeof(T) != typeof(string))
                {
                    Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                    string text = value.GetString();
                    return (T)(type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture));
                }
                return value.Deserialize<T>(Options);
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
            {
                return defaultValue;
            }
        }

        private static bool TryFind(JsonElement element, string key, out JsonElement value)
        {
            value = default;
            if (element.ValueKind != JsonValueKind.Object)
                return false;
            if (element.TryGetProperty(key, out value))
                return true;
            for (int i = key.IndexOfAny(new[] { ':', '.' }); i >= 0; i = key.IndexOfAny(new[] { ':', '.' }, i + 1))
            {
                if (element.TryGetProperty(key.Substring(0, i), out JsonElement child) && TryFind(child, key.Substring(i + 1), out value))
                    return true;
            }
            return false;
        }
    }
}
