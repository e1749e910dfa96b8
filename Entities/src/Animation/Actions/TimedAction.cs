/*
 * Generic base for actions whose curves are keyed by a time type, holding legacy curves, fCurves
 * and constraint containers, each stored under a MessagePack key. PlayCurvesPass works per target.
 * It collects the fCurve ids that belong to the target's reference and resolves each id's path to
 * a property accessor. It then evaluates the curve, or uses a type default before the curve
 * starts, converts the result to the property's type and blends it with the current value.
 * PlayConstraintsPass then evaluates constraint containers, and ResetClipPass writes type defaults
 * to the same paths. Curve ids combine a reference key with a property path, and most lookups
 * first resolve the reference through FindReference.
 */
using System;
using System.Collections.Generic;
using Entities.Abstractions.Helper;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Helper;
using Entities.Persistence.IWorld;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Actions
{
	/// <summary>
	/// The type parameters tie one time type to matching curve, curve collection, constraint
	/// container and constraint collection types, and the new() constraints let the property
	/// initialisers create empty collections.
	/// </summary>
	[MessagePackObject()]
	public abstract class
		TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType> :
			BaseAction
		where CurveType : CurveWithTimeDimension<TimeType>
		where CurveCollectionType : TypedCurveCollection<TimeType, CurveType>, new()
		where ConstraintContainerType : TypedConstraintContainer<TimeType, CurveType, CurveCollectionType>, new()
		where ConstraintCollectionType : TypedConstraintCollection<TimeType, CurveType, CurveCollectionType,
			ConstraintContainerType>, new()
	{
		#region libentity
		/// <summary>
		/// Replaced by fCurves
		/// </summary>
		[Key("Curves")]
		[Obsolete("Replaced by fCurves")]
		public CurveCollectionType curves { get; set; } = new CurveCollectionType();

		[Key("fCurves")]
		public AnimXCurveCollection fCurves { get; set; } = new AnimXCurveCollection();

		[Key("Constraints")]
		[ExposedProperty("Constraints", false)]
		public ConstraintCollectionType constraints { get; set; } = new ConstraintCollectionType();

		[IgnoreMember]
		protected ILogger _logger { get; } =
			Entities.Abstractions.Helper.Logger.GetLogger<
				TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType,
					ConstraintCollectionType>>();

		public abstract IAnimationCurve CreateDefaultFCurveForType(Type type, int preAllocKeys = 0,
			bool allocateOnlyCapacity = true, int resizeAlignment = 1);

		public abstract IAnimationCurve CreateSampledFCurveForType(Type type, TimeLong startTime, double samplingRate,
			int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1);

		[Obsolete("Replaced by baseFCurves")]
		[IgnoreMember]
		public override CurveCollection baseCurves => (CurveCollection)curves;

		[IgnoreMember]
		public override AnimationCurveCollection baseFCurves => fCurves;

		[IgnoreMember]
		public override ConstraintCollection baseConstraints => (ConstraintCollection)constraints;

		public Type GetTimeType() => typeof(TimeType);

		public override void AddConstraint(BaseConstraint constraint)
		{
			// baseConstraints is the same object as constraints, cast to ConstraintCollection.
			baseConstraints.AddConstraintInContainer(constraint);
		}

		public override void RemoveConstraint(Guid constraintId)
		{
			// The container is looked up by the constraint's id and then removed as a whole.
			ConstraintContainer container = baseConstraints.GetConstraintContainerById(constraintId);
			baseConstraints.RemoveConstraintContainer(container);
		}

		public void ResetClipPass(BaseAnimatableReference target)
		{
			// With no target or no component, the method returns without changing anything and
			// without throwing.
			if (target == null || target.target.component == null)
			{
				return;
			}

			// Only fCurve ids whose reference part matches the target's registered reference are
			// reset.
			IEnumerable<string> identifiers = GetValidCurvePathsForTarget(target);
			foreach (string identifier in identifiers)
			{
				// Each identifier splits into a reference id and a property path, and only the
				// path is resolved against the component.
				StringUtils.SplitPath(identifier, out string id, out string path);
				AnimatablePath animatable = target.target.component.ResolvePath(path);
				// Paths that no longer resolve on the component are skipped without error.
				if (animatable != null)
				{
					Reflection.IDeepAccessor accessor = animatable.targetProperty;

					// Scale properties get one instead of zero, so a reset leaves the object at
					// unit size.
					object value = GetDefaultValue(accessor.AccessorType, animatable.IsScale());
					accessor.SetValue(value);
				}
			}
		}

		private static object GetDefaultValue(Type propertyType, bool isScale)
		{
			// Types not listed below fall back to a boxed int 0.
			object value = 0;
			if (propertyType == typeof(float))
			{
				// Example: a float scale resets to 1.0f, and any other float property resets to
				// 0.0f.
				value = isScale ? 1.0f : 0.0f;
			}
			else if (propertyType == typeof(System.Numerics.Vector3))
			{
				value = isScale ? System.Numerics.Vector3.One : System.Numerics.Vector3.Zero;
			}
			else if (propertyType == typeof(System.Numerics.Quaternion))
			{
				value = System.Numerics.Quaternion.Identity;
			}
			else if (propertyType == typeof(EntityTypes.TimeLong))
			{
				value = EntityTypes.TimeLong.zero;
			}
			else if (propertyType == typeof(EntityTypes.Time))
			{
				value = EntityTypes.Time.zero;
			}
			else if (propertyType == typeof(bool))
			{
				value = false;
			}
			else if (propertyType == typeof(System.Numerics.Matrix4x4))
			{
				value = System.Numerics.Matrix4x4.Identity;
			}
			// stay backwards compatible for now 
			else if (propertyType.IsEnum)
			{
				// An enum with no DefaultValue attribute takes its zero value.
				value = propertyType.GetDefaultValue() ?? Enum.ToObject(propertyType, 0);
			}
			// Each listed case yields a value boxed as the property's own type, which is what
			// accessor.SetValue then receives.
			return value;
		}

		public void PlayCurvesPass(TimeType time, BlendMethod blendMethod, BaseAnimatableReference target)
		{
			if (target == null || target.target.component == null)
			{
				return;
			}

			// Root transform updates are frozen while the properties are written and unfrozen
			// after the loop, and the null-conditional chain skips both steps when there is no
			// entity, root or transform.
			target.target.component.entity?.root?.transform?.FreezeInternalUpdate();

			IEnumerable<string> identifiers = GetValidCurvePathsForTarget(target);
			foreach (string identifier in identifiers)
			{
				StringUtils.SplitPath(identifier, out string id, out string path);
				AnimatablePath animatable = target.target.component.ResolvePath(path);
				if (animatable != null)
				{
					Reflection.IDeepAccessor accessor = animatable.targetProperty;
					object orginal = accessor.GetValue();
					// The curve is fetched by the full identifier, reference part included.
					IAnimationCurve curve = fCurves.GetBaseCurve(identifier);

					// Example: with pre-extrapolate-as-default set and a curve starting at 2 s,
					// evaluating at 1 s keeps the type default instead of the curve value, and an
					// empty curve uses the default too.
					bool usedefault = false;
					object value = GetDefaultValue(accessor.AccessorType, animatable.IsScale());
					// This cast throws if the runtime TimeType does not implement ITime.
					EntityTypes.ITime iTime = (EntityTypes.ITime)time;
					if (animatable.IsPreExtrapolateAsDefault() && (curve.keyCount == 0 ||
					                                                    iTime.GetTicks() < curve.startTime.GetTicks()))
					{
						usedefault = true;
					}

					if (!usedefault)
					{
						value = curve.Evaluate(iTime);
					}

					// For an enum property, a float curve value is truncated to int before
					// conversion, so 2.7f becomes the enum member with value 2.
					if (orginal.GetType().IsEnum)
					{
						if (value is float enumFloat)
						{
							value = (int)enumFloat;
						}
						value = Enum.ToObject(orginal.GetType(), value);
					}
					else
					{
						// A float is converted to the property's current runtime type. A bool is
						// true only above zero, an int truncates (1.9f becomes 1), and TimeLong
						// reads the float as seconds. Any other type throws NotSupportedException,
						// while non-float values such as vectors pass through unchanged.
						if (value is float floatValue)
						{
							value = orginal switch
							{
								bool => floatValue > 0f,
								int => (int)floatValue,
								EntityTypes.TimeLong => EntityTypes.TimeLong.Seconds(floatValue),
								float => floatValue,
								_ => throw new NotSupportedException(
									string.Format("Value of property is not supported: '{0}:{1}'", orginal,
										orginal?.GetType().ToString() ?? "<NULL>")),
							};
						}
					}

					// The blend combines the current value with the curve value and also receives
					// the scale flag.
					object resultingValue = blendMethod.Evaluate(
						orginal,
						value,
						animatable.IsScale());
					accessor.SetValue(resultingValue);
				}
			}

			target.target.component.entity?.root?.transform?.UnFreezeInternalUpdate();
		}

		public virtual void PlayConstraintsPass(ReadOnlySpan<BaseAnimatableReference> animatables, TimeType time,
			BlendMethod blendmethod, bool ImmediatePass = false, bool alwaysApplyPose = false)
		{
			// A container is kept when its constraint's ApplyInLayerImmediately equals
			// ImmediatePass, and a container with a null constraint matches neither true nor
			// false, so it is left out.
			IEnumerable<ConstraintContainerType> active = constraints.containers.FindAll(x =>
			{
				BaseConstraint constraint = x.constraint;
				return constraint?.ApplyInLayerImmediately == ImmediatePass;
			});
			foreach (ConstraintContainerType container in active)
			{
				// ConstraintContainerType already derives from this type, so this cast and the
				// null check only drop null entries.
				TypedConstraintContainer<TimeType, CurveType, CurveCollectionType> typedConstraintContainer =
					container as TypedConstraintContainer<TimeType, CurveType, CurveCollectionType>;

				if (typedConstraintContainer == null)
				{
					continue;
				}

				// Only this overload forwards alwaysApplyPose to the container.
				typedConstraintContainer.Evaluate(animatables, time, blendmethod, alwaysApplyPose);
			}
		}

		public virtual void PlayConstraintsPass(ReadOnlySpan<BaseAnimatableReference> animatables, TimeType time,
			BlendMethod blendmethod,
			List<IPostProcessable> skipConstraints)
		{
			// This overload ignores ApplyInLayerImmediately and evaluates every non-null container
			// except those whose constraint is listed in skipConstraints.
			IEnumerable<ConstraintContainerType>
				active = constraints.containers;
			foreach (ConstraintContainerType container in active)
			{
				if (container is not null)
				{
					// A constraint that is not IPostProcessable can never match skipConstraints.
					IPostProcessable constraint = container.constraint as IPostProcessable;
					if (constraint is not null && skipConstraints.Contains(constraint))
					{
						// Only this container is skipped; the following containers are still
						// evaluated.
						continue;
					}
					container.Evaluate(animatables, time, blendmethod);
				}
			}
		}

		protected IEnumerable<string> GetValidCurvePathsForTarget(BaseAnimatableReference target)
		{
			// The caller gets a separate list, so it iterates without holding the curve lock.
			List<string> matchingPaths = new List<string>();
			// The target's key is resolved again through this action's references, and an unknown
			// reference yields an empty result.
			BaseAnimatableReference reference = FindReference(target.GetKey());
			if (reference != null)
			{
				// fCurves.paths is enumerated under the collection's curveThreadLock, so the same
				// lock guards this read as any other code that takes it.
				lock (fCurves.curveThreadLock)
				{
					foreach (string path in fCurves.paths)
					{
						if (StringUtils.IsPathForReference(path, reference.GetKey()))
						{
							matchingPaths.Add(path);
						}
					}
				}
			}

			return matchingPaths;
		}

		public override void Deserialize(IWorldOfEntities world)
		{
			// Base state is restored first, then the legacy curves, each of which gets its
			// back-reference to this action, and finally the fCurves.
			base.Deserialize(world);
			((CurveCollection)curves).Deserialize();
			foreach (CurveType curve in curves.GetAllCurves())
			{
				curve.actionReference = this;
			}
			fCurves.Deserialize();
		}

		public void CloneConstraints(
			TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType>
				srcaction)
		{
			// Existing containers are discarded, and each source container is added through its
			// Copy() result.
			constraints.containers.Clear();
			foreach (ConstraintContainerType container in (srcaction.baseConstraints as ConstraintCollectionType)
			         .GetConstraintConstainers())
			{
				constraints.containers.Add((ConstraintContainerType)container.Copy());
			}
		}

		public void CloneAnimatables(
			TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType>
				srcaction)
		{
			// Each reference is rebuilt from the source key and points at the same component
			// object as the source.
			animatables.Clear();
			foreach (BaseAnimatableReference animatable in srcaction.animatables)
			{
				animatables.Add(new AnimatableReference(animatable.GetKey(), animatable.target.component));
			}
		}

		public void CloneFCurves(
			TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType>
				srcaction)
		{
			fCurves.CopyCurves(srcaction.fCurves);
		}

		#region curve specific

		[Obsolete("Use GetFCurve instead")]
		public CurveType GetCurve(string reference, string path)
		{
			// Legacy lookup by reference key plus path: an unknown reference logs a warning and
			// returns null.
			BaseAnimatableReference referenceObj = FindReference(reference);
			if (referenceObj != null)
			{
				return curves.GetCurve(StringUtils.Combine(referenceObj.GetKey(), path));
			}
			else
			{
				Entities.Abstractions.Helper.Logger.GetLogger<TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType,
					ConstraintCollectionType>>().Warning(
						"Cannot find AnimatableReference for '" + reference + "'");
			}

			return null;
		}

		[Obsolete("Use TryGetFCurve instead")]
		public bool TryGetCurve(string reference, string path, out CurveType curve)
		{
			// Unlike GetCurve, an unknown reference returns false here without logging.
			BaseAnimatableReference referenceObj = FindReference(reference);
			if (referenceObj != null)
			{
				curve = curves.GetCurve(StringUtils.Combine(referenceObj.GetKey(), path));
				return curve != null;
			}

			curve = null;
			return false;
		}

		[Obsolete("Use AddFCurve instead")]
		public void AddCurve(string reference, string path, CurveType curve)
		{
			BaseAnimatableReference referenceObj = FindReference(reference);
			if (referenceObj != null)
			{
				string curvePath = StringUtils.Combine(referenceObj.GetKey(), path);
				curves.AddCurve(curvePath, curve);
				// The legacy curve keeps a back-reference to this action, which Deserialize also
				// restores, and it keeps its own combined path.
				curve.actionReference = this;
				curve.path = curvePath;
			}
			else
			{
				throw new InvalidOperationException("Unable to add curve for given reference " + reference + " and path " + path + ". Reference cannot be found.");
			}
		}

		[Obsolete("Use RemoveFCurve instead")]
		public void RemoveCurve(string reference, string path)
		{
			BaseAnimatableReference referenceObj = FindReference(reference);
			if (referenceObj != null)
			{
				// The curve's back-reference is cleared before the curve is removed from the
				// collection.
				if (TryGetCurve(reference, path, out CurveType curve))
				{
					curve.actionReference = null;
				}

				((CurveCollection)curves).RemoveCurveIfExists(StringUtils.Combine(referenceObj.GetKey(), path));
			}
		}

		public virtual void AddFCurve(string id, IAnimationCurve curve)
		{
			// id must already be the combined reference key and path, because no reference lookup
			// is done.
			fCurves.AddCurve(id, curve);
		}

		public void AddFCurve(string reference, string path, IAnimationCurve curve)
		{
			BaseAnimatableReference referenceObj = FindReference(reference);
			if (referenceObj != null)
			{
				string curvePath = StringUtils.Combine(referenceObj.GetKey(), path);
				fCurves.AddCurve(curvePath, curve);
			}
			else
			{
				throw new InvalidOperationException("Unable to add animx curve for given reference " + reference +
				                                    " and path " + path + ". Reference cannot be found.");
			}
		}

		public void AddFCurves(string reference, AnimatablePath[] paths, IAnimationCurve[] curves)
		{
			BaseAnimatableReference referenceObj = FindReference(reference);
			if (referenceObj != null)
			{
				// curves must be at least as long as paths, and the two pair by index, so paths[1]
				// goes with curves[1].
				int aLen = paths.Length;
				for (int i = 0; i < aLen; i++)
				{
					var curvePath = StringUtils.Combine(referenceObj.GetKey(), paths[i].ToString());
					fCurves.AddCurve(curvePath, curves[i]);
				}
			}
			else
			{
				throw new InvalidOperationException("Unable to add fcurves for given reference " + reference +
				                                    ". Reference cannot be found.");
			}
		}

		public IAnimationCurve GetFCurve(string reference, string path)
		{
			// Unlike TryGetFCurve, an unknown reference throws instead of returning false.
			BaseAnimatableReference referenceObj = FindReference(reference);
			if (referenceObj != null)
			{
				return fCurves.GetCurve(StringUtils.Combine(referenceObj.GetKey(), path));
			}
			else
			{
				throw new InvalidOperationException("Cannot find AnimatableReference for '" + reference + "' and path " + path);
			}
		}

		public bool TryGetFCurve(string reference, string path, out IAnimationCurve curve)
		{
			BaseAnimatableReference referenceObj = FindReference(reference);
			if (referenceObj != null)
			{
				curve = fCurves.GetCurve(StringUtils.Combine(referenceObj.GetKey(), path));
				return curve != null;
			}
			else
			{
				curve = null;
				return false;
			}
		}

		public virtual IAnimationCurve GetFCurve(string id)
		{
			return fCurves.GetCurve(id);
		}

		public void RemoveFCurves(string referenceKey, AnimatablePath[] paths)
		{
			foreach (AnimatablePath path in paths)
			{
				// referenceKey is combined directly without FindReference, and ids with no curve
				// are ignored.
				fCurves.RemoveCurveIfExists(StringUtils.Combine(referenceKey, path.ToString()));
			}
		}

		public virtual void RemoveFCurve(string id)
		{
			fCurves.RemoveCurveIfExists(id);
		}

		public virtual void RemoveFCurve(string reference, string path)
		{
			// An unknown reference is ignored without error.
			BaseAnimatableReference referenceObj = FindReference(reference);
			if (referenceObj != null)
			{
				fCurves.RemoveCurveIfExists(StringUtils.Combine(referenceObj.GetKey(), path));
			}
		}

		public virtual void RemoveAllFCurves()
		{
			// Only fCurves are cleared, while legacy curves and constraints stay.
			fCurves.Clear();
		}

		#endregion

		#endregion
	}
}
