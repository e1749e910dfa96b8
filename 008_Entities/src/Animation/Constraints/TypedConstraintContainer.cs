using System.Collections.Generic;
using MessagePack;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Persistence.IWorld;
using Entities.Reflection;
using Entities.Animation.AnimXCurves.Collections;

using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Animation.Constraints
{
	/// <summary>
	/// Base for containers that store a typed curve collection plus AnimX curves. Both are
	/// serialized and start as empty collections, never null.
	/// </summary>
	[MessagePackObject(false)]
	public abstract class TypedConstraintContainer<TimeType, CurveType, CurveCollectionType> : ConstraintContainer where CurveType : CurveWithTimeDimension<TimeType> where CurveCollectionType : TypedCurveCollection<TimeType, CurveType>, new()
	{

		#region Serialized Data

		[Key("Curves"), ExposedProperty("Curves", false, false)] public CurveCollectionType curves { get; set; } = new CurveCollectionType();

		[Key("xCurves"), ExposedProperty("AnimX Curves", false, false)] public AnimXCurveCollection xCurves { get; set; } = new AnimXCurveCollection();

		#endregion


		#region DynamicAccess Data

		/// <summary>
		/// Not serialized, so it starts empty after load.
		/// </summary>
		[IgnoreMember]
		private Dictionary<string, IDeepAccessor> deepAccessors = new Dictionary<string, IDeepAccessor>();
		#endregion

		public virtual string GetFriendlyName()
		{
			// Falls back to a placeholder label when no constraint is set.
			return constraint?.GetType().Name ?? "No constraint..";
		}

		[IgnoreMember] public override Curves.Collection.CurveCollection baseCurves => curves;
		[IgnoreMember] public override AnimXCurves.Collections.AnimationCurveCollection baseXCurves => xCurves;
	}
}
