/*
 * Wraps its base class's LZ4-compressed MessagePack output in a four-byte version header. Both
 * Serialize overloads write the header and then the body, and Deserialize checks the version
 * before passing the rest to the base.
 */
using System;

namespace Entities.Persistence.Serializer
{
    public class HeaderLZ4MessagePackDataSerializer : LZ4MessagePackDataSerializer
    {
        private const int HEADER_BYTE_LENGTH = 4;
        private const uint SERIALIZATION_VERSION = 1;

        public override T Deserialize<T>(byte[] data) => (T)Deserialize(typeof(T), data);

        public override object Deserialize(Type type, byte[] data)
        {
            var header = new byte[HEADER_BYTE_LENGTH];
            // Input shorter than four bytes makes Array.Copy throw.
            Array.Copy(data, header, header.Length);

            // BitConverter uses machine byte order, so on a little-endian machine version 1 is the
            // bytes 01 00 00 00. Only 0 is rejected, and any higher version is decoded like
            // version 1.
            var version = BitConverter.ToUInt32(header, 0);
            if (version < 1)
                throw new Exception("Needs backwards compatibility implementation");

            var body = new byte[data.Length - header.Length];
            Array.Copy(data, header.Length, body, 0, body.Length);

            return base.Deserialize(type, body);
        }

        public override byte[] Serialize<T>(T obj)
        {
            var body = base.Serialize(obj);
            var header = CreateHeader();
            // For a 10-byte body the result is 14 bytes, with the body starting at index 4.
            var result = new byte[header.Length + body.Length];
            Array.Copy(header, 0, result, 0, header.Length);
            Array.Copy(body, 0, result, header.Length, body.Length);

            return result;
        }

        public override byte[] Serialize(Type type, object obj)
        {
            var body = base.Serialize(type, obj);
            var header = CreateHeader();
            var result = new byte[header.Length + body.Length];
            Array.Copy(header, 0, result, 0, header.Length);
            Array.Copy(body, 0, result, header.Length, body.Length);

            return result;
        }

        private static byte[] CreateHeader()
        {
            return BitConverter.GetBytes(SERIALIZATION_VERSION);
        }
    }
}
