/*
 * User id value object: a sealed type wrapping one non-blank string, with equality, hashing,
 * ToString and the explicit string cast all based on that Value. FromString, FromGuid and New are
 * the only ways to create one, and UserIdConverter and UserIdTypeConverter handle JSON and string
 * conversion.
 */
using System;
using Newtonsoft.Json;

namespace GarmeDor.models.ValueObjects
{
    [JsonConverter(typeof(UserIdConverter))]
    [System.ComponentModel.TypeConverter(typeof(UserIdTypeConverter))]
    public sealed class UserId : IEquatable<UserId>
    {
        public static UserId FromString(string value) => new UserId(value);
        public static UserId FromGuid(Guid value) => new UserId(value.ToString());
        public static UserId New() => new UserId(Guid.NewGuid().ToString());

        public string Value { get; }

        private UserId(string value)
        {
            // Null, empty and whitespace values all throw here, so every UserId has a usable
            // Value.
            if (String.IsNullOrWhiteSpace(value)) throw new ArgumentNullException(nameof(value));
            Value = value;
        }

        public bool Equals(UserId other)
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
            if (obj.GetType() != GetType())
                return false;
            return Equals((UserId) obj);
        }

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value;

        /// <summary>
        /// object.Equals handles nulls first, so comparing a UserId against null with == is
        /// allowed.
        /// </summary>
        public static bool operator ==(UserId lhs, UserId rhs) => Equals(lhs, rhs);
        public static bool operator !=(UserId lhs, UserId rhs) => !Equals(lhs, rhs);

        /// <summary>
        /// Throws NullReferenceException on a null UserId.
        /// </summary>
        public static explicit operator string(UserId UserId)
        {
            return UserId.Value;
        }
    }
}
