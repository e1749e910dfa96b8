using System;
using System.Collections.Generic;
using System.Numerics;
using MessagePack;
using MessagePack.Formatters;

namespace Entities.MessagePackFormatters
{
    /// <summary>
    /// Supplies the MessagePack formatters of the System.Numerics types the entities hold
    /// (MessagePack has none of its own); each is written as an array of its floats.
    /// </summary>
    public sealed class EntitiesFormatterResolver : IFormatterResolver
    {
        /// <summary>
        /// The only instance; the constructor is private, so register this one with the serializer
        /// options.
        /// </summary>
        public static readonly EntitiesFormatterResolver Instance = new EntitiesFormatterResolver();

        /// <summary>
        /// Lookup is by exact type, so Nullable&lt;Vector3&gt; and other wrappers get no formatter
        /// from this table.
        /// </summary>
        private static readonly Dictionary<Type, object> Formatters = new Dictionary<Type, object>
        {
            { typeof(Vector2), new FloatsFormatter<Vector2>(2, v => new[] { v.X, v.Y }, f => new Vector2(f[0], f[1])) },
            { typeof(Vector3), new FloatsFormatter<Vector3>(3, v => new[] { v.X, v.Y, v.Z }, f => new Vector3(f[0], f[1], f[2])) },
            { typeof(Vector4), new FloatsFormatter<Vector4>(4, v => new[] { v.X, v.Y, v.Z, v.W }, f => new Vector4(f[0], f[1], f[2], f[3])) },
            { typeof(Quaternion), new FloatsFormatter<Quaternion>(4, q => new[] { q.X, q.Y, q.Z, q.W }, f => new Quaternion(f[0], f[1], f[2], f[3])) },
            { typeof(Matrix4x4), new FloatsFormatter<Matrix4x4>(16,
                m => new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 },
                f => new Matrix4x4(f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7], f[8], f[9], f[10], f[11], f[12], f[13], f[14], f[15])) },
        };

        private EntitiesFormatterResolver() { }

        /// <summary>
        /// Null for any type not in the table lets a composite resolver fall through to the next
        /// one.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>() =>
            Formatters.TryGetValue(typeof(T), out object formatter) ? (IMessagePackFormatter<T>)formatter : null;

        private sealed class FloatsFormatter<T> : IMessagePackFormatter<T>
        {
            private readonly int _count;
            private readonly Func<T, float[]> _toFloats;
            private readonly Func<float[], T> _fromFloats;

            public FloatsFormatter(int count, Func<T, float[]> toFloats, Func<float[], T> fromFloats)
            {
                _count = count;
                _toFloats = toFloats;
                _fromFloats = fromFloats;
            }

            public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
            {
                float[] floats = _toFloats(value);
                // The header takes the array's own length; each lambda returns exactly _count
                // floats, so it matches what Deserialize expects.
                writer.WriteArrayHeader(floats.Length);
                foreach (float f in floats)
                    writer.Write(f);
            }

            public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                int length = reader.ReadArrayHeader();
                // Checked before reading any value, so a short or long array fails with a named
                // message instead of an index error inside _fromFloats.
                if (length != _count)
                    throw new MessagePackSerializationException($"{typeof(T).Name} expects {_count} values, got {length}.");
                float[] floats = new float[length];
                for (int i = 0; i < length; i++)
                    floats[i] = reader.ReadSingle();
                return _fromFloats(floats);
            }
        }
    }
}
