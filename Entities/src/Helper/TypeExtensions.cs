/*
 * IsStruct is true for value types that are neither enums nor primitive, such as decimal;
 * GetDefaultValue returns the first DefaultValueAttribute declared on the type itself, or null
 * when absent or unreadable.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Entities.Helper
{
	public static class TypeExtensions
    {
		public static bool IsStruct(this Type type) => type.IsValueType && !type.IsEnum && !type.IsPrimitive;

		public static object GetDefaultValue(this Type type)
		{
			DefaultValueAttribute[] attributes;
			try
			{
				attributes = (DefaultValueAttribute[])type.GetCustomAttributes(typeof(DefaultValueAttribute), false);
			}
			catch
			{
				return null;
			}
			if (attributes.Length == 0) return null;

			return attributes[0].Value;
		}
	}
}
