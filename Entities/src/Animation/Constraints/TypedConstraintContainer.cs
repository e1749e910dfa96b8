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

		/// <summary>
		/// Sets the constraint's members that have curves here to the curves' values at the given time,
		/// blended with their current values, then executes the constraint. A curve's path is the name
		/// of the member it drives; AnimX curves are only evaluated when the time is a time.
		/// forceExecute runs the constraint even when it is not active.
		/// </summary>
		internal void Evaluate(System.ReadOnlySpan<BaseAnimatableReference> animatables, TimeType time, Layers.BlendMethod blendmethod, bool forceExecute = false)
		{
			if (constraint == null)
				return;

			foreach (string path in curves.paths)
				SetConstraintValue(path, curves.GetCurve(path).TypedEvaluation(time), blendmethod);

			if (time is EntityTypes.ITime iTime)
			{
				foreach (string path in xCurves.paths)
				{
					var curve = xCurves.GetCurve(path);
					if (curve != null && curve.keyCount > 0)
						SetConstraintValue(path, curve.Evaluate(iTime), blendmethod);
				}
			}

			constraint.Execute(animatables, forceExecute);
		}

		private void SetConstraintValue(string path, object value, Layers.BlendMethod blendmethod)
		{
			if (!deepAccessors.TryGetValue(path, out IDeepAccessor accessor))
			{
				// Paths naming no member of the constraint are remembered and skipped.
				try { accessor = DeepAccessorFactory.Create(constraint, path); }
				catch (System.Exception) { accessor = null; }
				deepAccessors[path] = accessor;
			}

			if (accessor == null || value == null)
				return;

			object original = accessor.GetValue();
			if (value is float floatValue)
			{
				// AnimX curves hold floats; they are converted to the member's type.
				value = original switch
				{
					System.Enum => System.Enum.ToObject(original.GetType(), (int)floatValue),
					bool => floatValue > 0f,
					int => (int)floatValue,
					EntityTypes.TimeLong => EntityTypes.TimeLong.Seconds(floatValue),
					EntityTypes.Time => new EntityTypes.Time(floatValue),
					_ => value
				};
			}

			accessor.SetValue(original == null ? value : blendmethod.Evaluate(original, value, false));
		}

		[IgnoreMember] public override Curves.Collection.CurveCollection baseCurves => curves;
		[IgnoreMember] public override AnimXCurves.Collections.AnimationCurveCollection baseXCurves => xCurves;
	}
}
