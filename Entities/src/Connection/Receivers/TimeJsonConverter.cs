/*
 * Stores Time values in JSON as a bare number of seconds and reads them back as a float; for
 * example, 1.5 seconds round-trips as 1.5.
 */
using Newtonsoft.Json;
using System;
using EntityTypes;

namespace Entities.Connection.Receivers
{
    public class TimeJsonConverter : JsonConverter<Time>
    {
        public override void WriteJson(JsonWriter writer, Time value, JsonSerializer serializer)
        {
            writer.WriteValue(value.GetSeconds());
        }

        public override Time ReadJson(JsonReader reader, Type objectType, Time existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Convert.ToSingle accepts integer and floating tokens alike, so both 2 and 2.0 read
            // as 2 seconds.
            var seconds = Convert.ToSingle(reader.Value);
            return new Time(seconds);
        }
    }
}
