using System;

namespace Entities.Persistence.Serializer
{
    /// <summary>
    /// Turns objects into bytes and back (MessagePack, LZ4-compressed MessagePack, JSON, ...).
    /// </summary>
    public interface IDataSerializer
    {
        byte[] Serialize<T>(T obj) where T : class;

        byte[] Serialize(Type type, object obj);

        T Deserialize<T>(byte[] data) where T : class;

        object Deserialize(Type type, byte[] data);
    }
}
