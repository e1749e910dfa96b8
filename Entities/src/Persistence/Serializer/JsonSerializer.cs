/*
 * Converts objects to and from UTF-8 JSON bytes with Newtonsoft.Json's default settings. Serialize
 * uses the runtime type, and Deserialize uses the requested T.
 */
using System.Text;
using Newtonsoft.Json;

namespace Entities.Persistence.Serializer;

public static class JsonSerializer
{
    public static byte[] Serialize(object obj)
    {
        string jsonString = JsonConvert.SerializeObject(obj);
        return Encoding.UTF8.GetBytes(jsonString);
    }


    public static T Deserialize<T>(byte[] data)
    {
        string jsonString = Encoding.UTF8.GetString(data);
        return JsonConvert.DeserializeObject<T>(jsonString);
    }
}
