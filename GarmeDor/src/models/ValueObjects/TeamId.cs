/*
 * Team id value object that keeps team ids apart from other ids and strings while comparing them
 * by their string Value. The private constructor, reached only through the factories, throws
 * ArgumentNullException on null, empty or whitespace input, and the attributes hook in the TeamId
 * JSON and type converters.
 */
using System;
using Newtonsoft.Json;

namespace GarmeDor.models.ValueObjects
{
    [JsonConverter(typeof(TeamIdConverter))]
    [System.ComponentModel.TypeConverter(typeof(TeamIdTypeConverter))]
    public sealed class TeamId : IEquatable<TeamId>
    {
        public static TeamId FromString(string value) => new TeamId(value);
        public static TeamId FromGuid(Guid value) => new TeamId(value.ToString());
        public static TeamId New() => new TeamId(Guid.NewGuid().ToString());

        public string Value { get; }

        private TeamId(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) throw new ArgumentNullException(nameof(value));
            Value = value;
        }

        public bool Equals(TeamId other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Ordinal comparison: ids that differ only in letter case are not equal.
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
            return Equals((TeamId) obj);
        }

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value;

        public static bool operator ==(TeamId lhs, TeamId rhs) => Equals(lhs, rhs);
        public static bool operator !=(TeamId lhs, TeamId rhs) => !Equals(lhs, rhs);

        /// <summary>
        /// Throws NullReferenceException on a null TeamId.
        /// </summary>
        public static explicit operator string(TeamId TeamId)
        {
            // Because the conversion is explicit, it needs a cast such as (string)teamId, and it
            // returns Value unchanged.
            return TeamId.Value;
        }
    }
}
