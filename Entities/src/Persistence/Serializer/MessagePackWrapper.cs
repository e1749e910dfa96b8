/*
 * Static entry point to MessagePack whose static constructor sets the process-wide default
 * options. Every call here, and any later MessagePackSerializer call without explicit options,
 * then uses the composite resolver. Null objects serialize to null, and null or empty bytes
 * deserialize to null.
 */
using Entities;
using Entities.MessagePackFormatters;
using System;
using MessagePack;
using MessagePack.Resolvers;

namespace Entities.Persistence.Serializer
{
    public static class MessagePackWrapper
    {
        static MessagePackWrapper()
        {
            // Resolvers are asked in order and the first that supplies a formatter wins, so the
            // entity formatters take precedence over the standard ones.
            var resolver = CompositeResolver.Create(
                EntitiesFormatterResolver.Instance,
                StandardResolverAllowPrivate.Instance,
                StandardResolver.Instance);

            MessagePackSerializer.DefaultOptions = MessagePackSerializerOptions.Standard.WithResolver(resolver);
        }

        public static byte[] Serialize<T>(T obj) where T : class
        {
            if (obj == null)
            {
                return null;
            }

            return MessagePackSerializer.Serialize<T>(obj);
        }

        public static byte[] Serialize(Type type, object obj)
        {
            if(obj == null)
                return null;

            return MessagePackSerializer.Serialize(type, obj);
        }

        public static T Deserialize<T>(byte[] serializedObject) where T : class =>
            (T)Deserialize(typeof(T), serializedObject);

        public static object Deserialize(Type type, byte[] serializedObject)
        {
            if (serializedObject == null || serializedObject.Length==0)
                return null;

            return MessagePackSerializer.Deserialize(type, serializedObject);
        }

        /// <summary>
        /// Round-trips the object through MessagePack. Given null, Serialize returns null and
        /// Deserialize turns that back into null.
        /// </summary>
        public static T Clone<T>(T obj) where T : class
            => Deserialize<T>(Serialize(obj));
    }

}
