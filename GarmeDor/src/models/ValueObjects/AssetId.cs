/*
 * Value object wrapping a non-blank asset id string, compared by exact ordinal value, with JSON
 * and type conversion routed through the named converter classes.
 */
using System;
using Newtonsoft.Json;

namespace GarmeDor.models.ValueObjects
{
    [JsonConverter(typeof(AssetIdConverter))]
    [System.ComponentModel.TypeConverter(typeof(AssetIdTypeConverter))]
    public sealed class AssetId : IEquatable<AssetId>
    {
        public static AssetId FromString(string value) => new AssetId(value);
        /// <summary>
        /// FromGuid and New use Guid.ToString(), the lowercase hyphenated form.
        /// </summary>
        public static AssetId FromGuid(Guid value) => new AssetId(value.ToString());
        public static AssetId New() => new AssetId(Guid.NewGuid().ToString());

        public string Value { get; }

        private AssetId(string value)
        {
            // Whitespace-only and empty strings are rejected too, all as ArgumentNullException.
            if (String.IsNullOrWhiteSpace(value)) throw new ArgumentNullException(nameof(value));
            Value = value;
        }

        public bool Equals(AssetId other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Case-sensitive, so "ABC" and "abc" are different ids.
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return Equals((AssetId) obj);
        }

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value;

        /// <summary>
        /// Delegates to object.Equals, so two nulls compare equal and one null compares unequal
        /// without throwing.
        /// </summary>
        public static bool operator ==(AssetId lhs, AssetId rhs) => Equals(lhs, rhs);
        public static bool operator !=(AssetId lhs, AssetId rhs) => !Equals(lhs, rhs);

        /// <summary>
        /// Throws NullReferenceException for a null AssetId.
        /// </summary>
        public static explicit operator string(AssetId AssetId)
        {
            return AssetId.Value;
        }
    }
}
