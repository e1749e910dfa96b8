/*
 * JSON byte serializer using Newtonsoft.Json and UTF-8. The constructor fixes the indentation used
 * by Serialize and picks once whether Deserialize uses the shared PrivateResolver settings, which
 * let properties with non-public setters be filled.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace Entities.Persistence.Serializer
{
    public class JsonDataSerializer : IDataSerializer
    {
        private readonly Formatting _jsonFormatting;
        private readonly Func<Type, string, object> _deserializeObjectFunc;

        public JsonDataSerializer(Formatting jsonFormatting = Formatting.None, bool usePrivateResolver = false)
        {
            _jsonFormatting = jsonFormatting;
            if (usePrivateResolver)
            {
                _deserializeObjectFunc = (type, json) => JsonConvert.DeserializeObject(json, type, privateResolverSettings);
            }
            else
            {
                _deserializeObjectFunc = (type, json) => JsonConvert.DeserializeObject(json, type);
            }
        }

        /// <summary>
        /// Both string helpers use default Newtonsoft settings and ignore the chosen formatting and
        /// resolver.
        /// </summary>
        public string ToJsonString<T>(T obj) where T : class
        {
            return JsonConvert.SerializeObject(obj);
        }

        public T FromJsonString<T>(string json) where T : class
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// This field is static, so every instance built with usePrivateResolver shares one
        /// settings object.
        /// </summary>
        public static readonly JsonSerializerSettings privateResolverSettings = new JsonSerializerSettings { ContractResolver = new PrivateResolver() };

        public byte[] Serialize<T>(T obj) where T : class
        {
            var serializedObject = JsonConvert.SerializeObject(obj, _jsonFormatting);
            
            return Encoding.UTF8.GetBytes(serializedObject);
        }

        /// <summary>
        /// The type argument is not used, and the object is serialized as its runtime type.
        /// </summary>
        public byte[] Serialize(Type type, object obj) => Serialize(obj);

        public T Deserialize<T>(byte[] data) where T : class
        {
            // The as cast turns a result of another type into null rather than throwing.
            return Deserialize(typeof(T), data) as T;
        }

        public object Deserialize(Type type, byte[] data)
        {
            var serializedObject = Encoding.UTF8.GetString(data);
            
            return _deserializeObjectFunc.Invoke(type, serializedObject);
        }
    }
}
