/*
 * Wraps a folder id string in its own sealed type with value equality, so a folder id can't be
 * passed where another id or a bare string is expected. Instances come only through the factories
 * and the private constructor's non-blank check, and the attributes route JSON and TypeConverter
 * conversion through the FolderId converters.
 */
using System;
using Newtonsoft.Json;

namespace GarmeDor.models.ValueObjects
{
    [JsonConverter(typeof(FolderIdConverter))]
    [System.ComponentModel.TypeConverter(typeof(FolderIdTypeConverter))]
    public sealed class FolderId : IEquatable<FolderId>
    {
        public static FolderId FromString(string value) => new FolderId(value);
        public static FolderId FromGuid(Guid value) => new FolderId(value.ToString());
        public static FolderId New() => new FolderId(Guid.NewGuid().ToString());
        /// <summary>
        /// Stands for "no folder": the empty GUID, so it still passes the non-blank check.
        /// </summary>
        public static readonly FolderId EmptyFolderId = FromGuid(Guid.Empty);

        public string Value { get; }

        private FolderId(string value)
        {
            // Empty or all-space text also throws here, though the exception type names null.
            if (String.IsNullOrWhiteSpace(value)) throw new ArgumentNullException(nameof(value));
            Value = value;
        }

        public bool Equals(FolderId other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // String == is ordinal and case-sensitive, so "A1" and "a1" are different folders.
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
            return Equals((FolderId) obj);
        }

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value;

        /// <summary>
        /// Static object.Equals returns true for two nulls and false for one, so == never throws on
        /// null operands.
        /// </summary>
        public static bool operator ==(FolderId lhs, FolderId rhs) => Equals(lhs, rhs);
        public static bool operator !=(FolderId lhs, FolderId rhs) => !Equals(lhs, rhs);

        /// <summary>
        /// Throws NullReferenceException on a null FolderId.
        /// </summary>
        public static explicit operator string(FolderId FolderId)
        {
            return FolderId.Value;
        }
    }
}
