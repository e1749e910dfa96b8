/*
 * Gives project ids a distinct sealed type that compares by its string Value rather than by
 * reference. FromString, FromGuid and New are the only ways in, all through the private
 * constructor's non-blank check, and JSON and TypeConverter conversion go through the ProjectId
 * converters named in the attributes.
 */
using System;
using Newtonsoft.Json;

namespace GarmeDor.models.ValueObjects
{
    [JsonConverter(typeof(ProjectIdConverter))]
    [System.ComponentModel.TypeConverter(typeof(ProjectIdTypeConverter))]
    public sealed class ProjectId : IEquatable<ProjectId>
    {
        public static ProjectId FromString(string value) => new ProjectId(value);
        public static ProjectId FromGuid(Guid value) => new ProjectId(value.ToString());
        /// <summary>
        /// Guid.ToString uses the default D format: 36 characters, 32 lowercase hex digits and four
        /// hyphens.
        /// </summary>
        public static ProjectId New() => new ProjectId(Guid.NewGuid().ToString());

        public string Value { get; }

        private ProjectId(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) throw new ArgumentNullException(nameof(value));
            Value = value;
        }

        public bool Equals(ProjectId other)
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
            return Equals((ProjectId) obj);
        }

        /// <summary>
        /// Hashes the same string that Equals compares, so equal ids land in the same dictionary
        /// bucket.
        /// </summary>
        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value;

        public static bool operator ==(ProjectId lhs, ProjectId rhs) => Equals(lhs, rhs);
        public static bool operator !=(ProjectId lhs, ProjectId rhs) => !Equals(lhs, rhs);

        /// <summary>
        /// Throws NullReferenceException on a null ProjectId.
        /// </summary>
        public static explicit operator string(ProjectId ProjectId)
        {
            return ProjectId.Value;
        }
    }
}
