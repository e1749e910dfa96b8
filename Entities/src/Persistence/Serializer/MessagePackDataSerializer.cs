/*
 * Plain MessagePack serializer over MessagePackWrapper, with virtual members so subclasses can
 * transform the bytes. After decoding, any result that implements IDeserializerHandler has
 * OnDeserialize called before it is returned.
 */
using Entities.Components;
using System;

namespace Entities.Persistence.Serializer
{
    public class MessagePackDataSerializer : IDataSerializer
    {
        public virtual object Deserialize(Type type, byte[] data)
        {
            var result = MessagePackWrapper.Deserialize(type, data);

            if(result is IDeserializerHandler deserializer)
            {
                deserializer.OnDeserialize();
            }

            return result;
        }

        public virtual T Deserialize<T>(byte[] data) where T : class
        {
            // A null result casts to null without throwing.
            return (T)Deserialize(typeof(T), data);
        }

        public virtual byte[] Serialize<T>(T obj) where T : class
        {
            return MessagePackWrapper.Serialize(obj);
        }

        public virtual byte[] Serialize(Type type, object obj)
        {
            return MessagePackWrapper.Serialize(type, obj);
        }
    }
}
