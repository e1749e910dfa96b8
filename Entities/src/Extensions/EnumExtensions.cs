/*
 * Reads the DescriptionAttribute text of enum members through reflection and matches text back to
 * a member, falling back to the member name when no attribute exists.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Entities.Extensions {
    public static class EnumExtensions {
        public static string GetDescription(this Enum value) {
            Type type = value.GetType();
            // Enum.GetName returns null for a value that matches no single named member, such as
            // combined flags, so such values yield null.
            string name = Enum.GetName(type, value);
            if (name == null) return null;

            FieldInfo field = type.GetField(name);
            if (field == null) return null;

            DescriptionAttribute attribute = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
            return attribute?.Description;
        }

        public static string ToFriendlyString(this Enum value) => GetDescription(value) ?? value.ToString();

        public static bool TryGetEnumFromDescription<T>(string description, out T matchingValue) where T : Enum {
            matchingValue = default;
            foreach (Enum enumValue in Enum.GetValues(typeof(T))) {
                // Ordinal string equality, so matching is case-sensitive and the first member in
                // Enum.GetValues order wins; a null description matches the first member that has
                // no attribute.
                if (GetDescription(enumValue) != description) continue;

                matchingValue = (T)(object)enumValue;
                return true;
            }

            return false;
        }
    }
}
