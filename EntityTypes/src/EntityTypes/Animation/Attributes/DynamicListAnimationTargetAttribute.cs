/*
 * Animation target for a list member whose elements are told apart by one of their own properties,
 * named by propertyID.
 */
using System;
using static EntityTypes.Animation.Attributes.AnimationTargetAttribute;


namespace EntityTypes.Animation.Attributes
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class DynamicListAnimationTargetAttribute : AnimationTargetAttribute
	{
		public string propertyID { get; private set; }

		/// <summary>
		/// Null sub-targets make the target list just the curve tag. Unlike the base shorthand,
		/// syncOnLiveInput defaults to false here.
		/// </summary>
		public DynamicListAnimationTargetAttribute(string curveTag, string propertyID, bool syncOnLiveInput = false, bool skipKeyReducer = false) : base(curveTag, null)
		{
			this.propertyID = propertyID;
			this.skipKeyReducer = skipKeyReducer;
			this.syncOnLiveInput = syncOnLiveInput;
		}
	}
}
