/*
 * IDataSerializer over the static JsonSerializer with default Newtonsoft settings. The Type
 * argument of Serialize is ignored, while Deserialize(Type) decodes the UTF-8 text itself so that
 * the target type can be passed in.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace Entities.Persistence.Serializer
{
    public class NewtonsoftJsonSerializer : IDataSerializer
    {
        public byte[] Serialize<T>(T obj) where T : class
        {
            return JsonSerializer.Serialize(obj);
        }

        public byte[] Serialize(Type type, object obj)
        {
            return JsonSerializer.Serialize(obj);
        }

        public T Deserialize<T>(byte[] data) where T : class
        {
            return JsonSerializer.Deserialize<T>(data);
        }

        public object Deserialize(Type type, byte[] data)
        {
            var serializedString = Encoding.UTF8.GetString(data);
            return JsonConvert.DeserializeObject(serializedString, type);
        }
    }
}
