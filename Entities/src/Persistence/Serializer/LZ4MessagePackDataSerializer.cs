/*
 * Adds LZ4 compression around MessagePack. Serialize packs the base output with LZ4Pickler at its
 * fastest level, and Deserialize unpickles the bytes before the base decodes them.
 */
using K4os.Compression.LZ4;
using System;

namespace Entities.Persistence.Serializer
{
    public class LZ4MessagePackDataSerializer : MessagePackDataSerializer
    {
        public static byte[] Unpickle(byte[] data) =>
            LZ4Pickler.Unpickle(data);

        public override object Deserialize(Type type, byte[] data)
        {
            var body = LZ4Pickler.Unpickle(data);

            return base.Deserialize(type, body);
        }

        /// <summary>
        /// Routing through the virtual Type overload lets a subclass's Deserialize override apply
        /// to generic calls too.
        /// </summary>
        public override T Deserialize<T>(byte[] data) => (T)Deserialize(typeof(T), data);

        public override byte[] Serialize<T>(T obj)
        {
            var body = base.Serialize(obj);
            return LZ4Pickler.Pickle(body, LZ4Level.L00_FAST);
        }

        public override byte[] Serialize(Type type, object obj)
        {
            var body = base.Serialize(type, obj);
            return LZ4Pickler.Pickle(body, LZ4Level.L00_FAST);
        }
    }
}
