/*
 * Scene id value object: a sealed wrapper around a non-blank string whose equality, hash and
 * ToString all come from Value. It is built only through the three factories, so a SceneId never
 * holds null or whitespace, and serialization uses SceneIdConverter and SceneIdTypeConverter.
 */
using System;
using Newtonsoft.Json;

namespace GarmeDor.models.ValueObjects
{
    [JsonConverter(typeof(SceneIdConverter))]
    [System.ComponentModel.TypeConverter(typeof(SceneIdTypeConverter))]
    public sealed class SceneId : IEquatable<SceneId>
    {
        public static SceneId FromString(string value) => new SceneId(value);
        public static SceneId FromGuid(Guid value) => new SceneId(value.ToString());
        public static SceneId New() => new SceneId(Guid.NewGuid().ToString());

        public string Value { get; }

        private SceneId(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) throw new ArgumentNullException(nameof(value));
            Value = value;
        }

        public bool Equals(SceneId other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // An exact runtime type test; since the class is sealed, it simply rejects any other
            // type, including other id types with the same Value.
            if (obj.GetType() != GetType())
                return false;
            return Equals((SceneId) obj);
        }

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value;

        /// <summary>
        /// Delegates to static object.Equals, so two null SceneIds are equal and a single null side
        /// gives false.
        /// </summary>
        public static bool operator ==(SceneId lhs, SceneId rhs) => Equals(lhs, rhs);
        public static bool operator !=(SceneId lhs, SceneId rhs) => !Equals(lhs, rhs);

        /// <summary>
        /// Throws NullReferenceException on a null SceneId.
        /// </summary>
        public static explicit operator string(SceneId SceneId)
        {
            return SceneId.Value;
        }
    }
}
