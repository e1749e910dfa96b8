/*
 * Tags a field with a JSON string value and an integer pose value.
 */
using System;


namespace EntityTypes.Animation.Attributes
{
	[AttributeUsage(AttributeTargets.Field)]
	internal class BalancedNewtonPoseAttribute : Attribute
	{
		public string JsonValue { get; set; }
		public int PoseValue { get; set; }
	}
}
