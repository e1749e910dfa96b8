/*
 * Defines the command API response sent as JSON: a description, a response code written as its
 * enum name, a start time and a loosely typed parameters array. Create builds messages either with
 * the standard text from CommandApiResponseText or with a caller's own message.
 * DynamicParametersConverter turns JSON numbers, strings and X/Y/Z(/W) objects in parameters back
 * into int, float, string, Vector3 or Quaternion values, instead of leaving raw JSON tokens.
 */
using System;
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace EntityTypes.CommandApiTypes
{
    [Serializable]
    public class ResponseMessage
    {
        public string description { get; private set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public CommandApiResponseCodes response_code { get; set; }
        public long startTime { get; private set; }
        [JsonConverter(typeof(DynamicParametersConverter))]
        public object[] parameters { get; set; }

        /// <summary>
        /// This is the only public constructor, so Json.NET also deserializes through it. It
        /// matches JSON names to the parameter names description, response_code and startTime,
        /// which is how the private setters get filled.
        /// </summary>
        public ResponseMessage(string description, CommandApiResponseCodes response_code, long startTime = 0)
        {
            this.description = description;
            this.response_code = response_code;
            this.startTime = startTime;
        }

        /// <summary>
        /// Lets a message made through Create, which leaves startTime at 0, get its time
        /// afterwards.
        /// </summary>
        public void SetStartTime(long startTime) => this.startTime = startTime;

        public static ResponseMessage Create(CommandApiResponseCodes code)
        {
            return new ResponseMessage(
                description: CommandApiResponseText.GetText(code),
                response_code: code
            );
        }

        public static ResponseMessage Create(CommandApiResponseCodes code, string message)
        {
            return new ResponseMessage(
                description: message,
                response_code: code
            );
        }
    }

    class DynamicParametersConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(Object[]).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only a JSON array yields elements; any other token produces an empty array.
            if (reader.TokenType == JsonToken.StartArray)
            {
                var jTokens = JArray.Load(reader);
                if (jTokens == null || jTokens.Count == 0) return new Object[] { };

                dynamic result = new Object[jTokens.Count];
                for (var i = 0; i < jTokens.Count; i++)
                {
                    dynamic parsed;
                    // Integers become int, floats become float and strings stay string. Other
                    // tokens are reparsed, so objects come back as JObject and arrays as JArray.
                    // For [1, 2.5, "a"] the result holds 1, 2.5f and "a".
                    switch (jTokens[i].Type)
                    {
                        case JTokenType.Integer:
                            parsed = jTokens[i].Value<int>();
                            break;
                        case JTokenType.Float:
                            parsed = jTokens[i].Value<float>();
                            break;
                        case JTokenType.String:
                            parsed = jTokens[i].Value<String>();
                            break;
                        default:
                            parsed = JsonConvert.DeserializeObject(jTokens[i].ToString(Formatting.None));
                            break;
                    }

                    var handled = false;

                    // An object is tried only when it has exactly the expected key count, and keys
                    // must match in exact case. {"X":1,"Y":2,"Z":3} becomes Vector3(1, 2, 3).
                    // Three keys lacking Z leave handled false, so the JObject is kept as it is
                    // and the partly filled vector is discarded.
                    if (parsed is JObject jObject)
                    {
                        if (jObject.Count == 3)
                        {
                            var maybeVector3 = new Vector3();
                            handled = jObject.TryGetValue("X", out JToken token);
                            if (handled) maybeVector3.X = token.Value<float>();
                            handled = handled && jObject.TryGetValue("Y", out token);
                            if (handled) maybeVector3.Y = token.Value<float>();
                            handled = handled && jObject.TryGetValue("Z", out token);
                            if (handled) maybeVector3.Z = token.Value<float>();

                            if (handled) result[i] = maybeVector3;
                        }
                        else if (jObject.Count == 5)
                        {
                            var maybeQuaternion = new Quaternion();
                            handled = jObject.TryGetValue("X", out JToken token);
                            if (handled) maybeQuaternion.X = token.Value<float>();
                            handled = handled && jObject.TryGetValue("Y", out token);
                            if (handled) maybeQuaternion.Y = token.Value<float>();
                            handled = handled && jObject.TryGetValue("Z", out token);
                            if (handled) maybeQuaternion.Z = token.Value<float>();
                            handled = handled && jObject.TryGetValue("W", out token);
                            if (handled) maybeQuaternion.W = token.Value<float>();

                            if (handled) result[i] = maybeQuaternion;
                        }
                    }

                    if (!handled) result[i] = parsed;
                }
                return result;

            }

            return new Object[] { };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The outer serializer writes each element, so Vector3 and Quaternion values come out
            // as objects that ReadJson can rebuild. A value that is not an object array is written
            // as an empty object.
            if (value is object[] objects)
            {
                writer.WriteStartArray();
                foreach (var cr in objects)
                    serializer.Serialize(writer, cr);

                writer.WriteEndArray();
            }
            else
            {
                writer.WriteStartObject();
                writer.WriteEndObject();
            }
        }
    }
}
