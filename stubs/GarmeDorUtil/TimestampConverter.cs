// Stands in for the maker's GarmeDorUtil library (timestamp converter): reads a JSON timestamp
// into a long and writes it back as a number.
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace GarmeDorUtil
{
    /// <summary>
    /// Numbers and numeric strings are taken as they are; a date string becomes Unix milliseconds;
    /// null becomes 0.
    /// </summary>
    public class TimestampConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(long) || objectType == typeof(long?);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return objectType == typeof(long?) ? null : (object)0L;
                case JsonToken.Integer:
                case JsonToken.Float:
                    return Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture);
                case JsonToken.Date:
                    return ToUnixMilliseconds((DateTime)reader.Value);
                case JsonToken.String:
                    var text = (string)reader.Value;
                    if (string.IsNullOrEmpty(text)) return 0L;
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) return number;
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)) return (long)real;
                    return ToUnixMilliseconds(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
                default:
                    throw new JsonSerializationException($"Unexpected token {reader.TokenType} for a timestamp.");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull();
            else writer.WriteValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }

        private static long ToUnixMilliseconds(DateTime time) =>
            new DateTimeOffset(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time.ToUniversalTime()).ToUnixTimeMilliseconds();
    }
}
