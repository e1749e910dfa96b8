/*
 * Connects the id value objects to Newtonsoft.Json and to System.ComponentModel type conversion.
 * Two generic bases hold the shared logic and receive each id's FromString factory as a delegate.
 * The one-line subclasses at the end only bind that factory, which gives the JsonConverter and
 * TypeConverter attributes on each id a parameterless type to name.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace GarmeDor.models.ValueObjects
{
    /// <summary>
    /// Writes an id as its plain string and reads it back from a JSON string; JSON null stays null.
    /// </summary>
    public abstract class ValueObjectConverter<T> : JsonConverter where T : class
    {
        /// <summary>
        /// This factory runs for every non-blank string read, and it throws on blank text, which
        /// ReadJson filters out first.
        /// </summary>
        private readonly Func<string, T> _fromString;

        protected ValueObjectConverter(Func<string, T> fromString) => _fromString = fromString;

        public override bool CanConvert(Type objectType) => objectType == typeof(T);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null yields null instead of calling the factory, which would throw.
            if (reader.TokenType == JsonToken.Null) return null;
            // Convert.ToString turns a non-string token into text, so a numeric value such as 42
            // becomes "42" and still loads as an id.
            var value = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
            // Blank strings such as "" or "  " also map to null, so they never reach the factory's
            // ArgumentNullException.
            return string.IsNullOrWhiteSpace(value) ? null : _fromString(value);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes ToString, which for these ids is the raw Value: a TeamId whose Value is abc
            // becomes the JSON string "abc", not an object.
            if (value == null) writer.WriteNull();
            else writer.WriteValue(value.ToString());
        }
    }

    /// <summary>
    /// Lets an id be made from and turned into a string, for example as a dictionary key.
    /// </summary>
    public abstract class ValueObjectTypeConverter<T> : TypeConverter where T : class
    {
        private readonly Func<string, T> _fromString;

        protected ValueObjectTypeConverter(Func<string, T> fromString) => _fromString = fromString;

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        /// <summary>
        /// Unlike ReadJson, a blank string goes straight to the factory here, so it throws instead
        /// of returning null.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value is string s ? _fromString(s) : base.ConvertFrom(context, culture, value);

        /// <summary>
        /// Converts only to string and only for a T instance; every other target falls back to the
        /// base TypeConverter.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            destinationType == typeof(string) && value is T ? value.ToString() : base.ConvertTo(context, culture, value, destinationType);
    }

    /// <summary>
    /// Each pair binds one id's FromString; the attributes on the id types name these classes.
    /// </summary>
    public class AssetIdConverter : ValueObjectConverter<AssetId> { public AssetIdConverter() : base(AssetId.FromString) { } }
    public class AssetIdTypeConverter : ValueObjectTypeConverter<AssetId> { public AssetIdTypeConverter() : base(AssetId.FromString) { } }
    public class TeamIdConverter : ValueObjectConverter<TeamId> { public TeamIdConverter() : base(TeamId.FromString) { } }
    public class TeamIdTypeConverter : ValueObjectTypeConverter<TeamId> { public TeamIdTypeConverter() : base(TeamId.FromString) { } }
    public class ProjectIdConverter : ValueObjectConverter<ProjectId> { public ProjectIdConverter() : base(ProjectId.FromString) { } }
    public class ProjectIdTypeConverter : ValueObjectTypeConverter<ProjectId> { public ProjectIdTypeConverter() : base(ProjectId.FromString) { } }
    public class SceneIdConverter : ValueObjectConverter<SceneId> { public SceneIdConverter() : base(SceneId.FromString) { } }
    public class SceneIdTypeConverter : ValueObjectTypeConverter<SceneId> { public SceneIdTypeConverter() : base(SceneId.FromString) { } }
    public class UserIdConverter : ValueObjectConverter<UserId> { public UserIdConverter() : base(UserId.FromString) { } }
    public class UserIdTypeConverter : ValueObjectTypeConverter<UserId> { public UserIdTypeConverter() : base(UserId.FromString) { } }
    public class FolderIdConverter : ValueObjectConverter<FolderId> { public FolderIdConverter() : base(FolderId.FromString) { } }
    public class FolderIdTypeConverter : ValueObjectTypeConverter<FolderId> { public FolderIdTypeConverter() : base(FolderId.FromString) { } }
}
