/*
 * Marker attribute with no data, at most one per member, not inherited.
 */
using System;


namespace EntityTypes.Animation.Attributes
{
		[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
	public class ScaleVectorAttribute : Attribute{ }
}
