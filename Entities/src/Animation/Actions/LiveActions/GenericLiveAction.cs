/*
 * Records and seeds animation curves from a live input world. For each animatable target path of
 * that world's first entity, a value is read from the input entity or from the same path resolved
 * on the synced root entity, then written as a curve key. MergeInputWorld writes one key at time
 * zero into curves stored under targetReferenceKey, creating any it lacks. RecordInputWorld
 * appends a key at the given time stamp to curves looked up in cachePathToCurve. The class adds no
 * constraints and no frame cache of its own.
 */
using System.Collections.Generic;
using Entities.Abstractions.Generics;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes;
using Newtonsoft.Json;
using Serilog;
using IWorld = Entities.Persistence.IWorld;

namespace Entities.Animation.Actions.LiveActions
{
	public class GenericLiveAction : BaseLiveAction
	{
		/// <summary>
		/// False here, whereas SkeletalLiveAction returns true for the same property.
		/// </summary>
		[MessagePack.IgnoreMember]
		public override bool HasDirectDataAssignment { get { return false; } }

		/// <summary>
		/// Curves used by RecordInputWorld, keyed by each path's ToString text; StopRecording sets
		/// the field to null rather than emptying it.
		/// </summary>
		[MessagePack.IgnoreMember]
		private Dictionary<string, IAnimationCurve> cachePathToCurve = new Dictionary<string, IAnimationCurve>();

		internal GenericLiveAction() :base("", "", 0) { }

		public GenericLiveAction(string name) : base(name, "", 0) { }

		public void MergeInputWorld(IWorld.WorldBase otherWorld, Entity syncedRootEntity)
		{
			var targetComponent = syncedRootEntity.AddComponentIfNotExist<Components.Animation.AnimatableComponent>();

			// Entity 0 of the input world is treated as its root, and AddComponentIfNotExist lets
			// the merge run even when that entity had no AnimatableComponent.
			var inputWorldRoot = otherWorld.Entities[0];
			var animatableComponent = inputWorldRoot.AddComponentIfNotExist<Components.Animation.AnimatableComponent>();

			var animatableReferenceKey = targetReferenceKey;
			var animatableTargetPaths = animatableComponent.GetPathsForAnimationTargets();
			foreach (AnimatableAnimationTargetPath path in animatableTargetPaths)
			{
				var pathString = path.ToString();
				var curve = GetFCurve(animatableReferenceKey, pathString);
				if (curve == null)
				{
					curve = CreateDefaultFCurveForType(path.targetProperty.AccessorType);
					AddFCurve(animatableReferenceKey, pathString, curve);
				}

				object value;
				// Paths marked syncOnLiveInput take their value from the input entity; all others
				// keep the value already found on the same path of the synced root entity.
				if (path.attribute.syncOnLiveInput)
				{
					value = path.targetProperty.GetValue();
				}
				else
				{
					var newPath = targetComponent.ResolvePath(pathString);
					value = newPath.targetProperty.GetValue();
				}

				// TimeLong values are stored as their seconds, not as TimeLong.
				if (value is TimeLong time)
				{
					value = time.GetSeconds();
				}

				// Only key 0 is touched: an empty curve gets a first key, otherwise the first key
				// is overwritten and moved to time zero, and later keys stay as they are.
				if (curve.keyCount == 0)
				{
					curve.AddKey(TimeLong.zero, value);
				}
				else
				{
					curve.SetKeyValue(0, value);
					curve.SetKeyTime(0, TimeLong.zero);
				}
			}
		}

		protected override void PrepareRecordingFrameCacheInternal()
		{
			CreateRecordingAction();
		}

		public override bool StartRecording(TimeLong timeStamp)
		{
			if (!base.StartRecording(timeStamp))
			{
				return false;
			}

			return true;
		}

		public override void StopRecording()
		{
			cachePathToCurve = null;
		}

		public void RecordInputWorld(TimeLong timeStamp, IWorld.WorldBase otherWorld, Entity syncedRootEntity, bool useConstKeyReducer)
		{
			var targetComponent = syncedRootEntity.AddComponentIfNotExist<Components.Animation.AnimatableComponent>();

			var inputWorldRoot = otherWorld.Entities[0];
			var animatableComponent = inputWorldRoot.AddComponentIfNotExist<Components.Animation.AnimatableComponent>();

			// Paths and values are read under AnimatableAccessLock, so other code locking the same
			// object cannot run in between.
			lock (animatableComponent.AnimatableAccessLock)
			{
				var animatableTargetPaths = animatableComponent.GetPathsForAnimationTargets();
				foreach (AnimatableAnimationTargetPath path in animatableTargetPaths)
				{
					var pathString = path.ToString();
					// Every target path needs an entry here; the dictionary indexer throws
					// KeyNotFoundException for a path it lacks.
					var curve = cachePathToCurve[pathString];

					object value;
					if (path.attribute.syncOnLiveInput)
					{
						value = path.targetProperty.GetValue();
					}
					else
					{
						var newPath = targetComponent.ResolvePath(pathString);
						value = newPath.targetProperty.GetValue();
					}

					if (value is TimeLong time)
					{
						value = time.GetSeconds();
					}

					// The (float) casts unbox, so the value must be a boxed float; a raw key is
					// written when reduction is off or the path sets skipKeyReducer, otherwise
					// ConstKeyReducer receives the curve, which must then be a FloatCurve.
					if (!useConstKeyReducer || path.attribute.skipKeyReducer)
					{
						curve.AddKey(timeStamp, (float)value);
					}
					else
					{
						ConstKeyReducer.AddKeyWithTest((FloatCurve)curve, (float)value, timeStamp);
					}
				}
			}
		}

		public override void Dispose()
		{
		}

		/// <summary>
		/// A generic live action records paths of its input world and runs no constraints.
		/// </summary>
		public override void InitializeConstraints(string animatableKey, Components.LiveInput.BaseLiveInputComponent liveInputComponent,
		                                           List<object> bundledCommands)
		{
		}

		/// <summary>
		/// With no constraints there is nothing to check, and bundledCommands is left unchanged.
		/// </summary>
		public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2,
		                                            BaseClip clip, Components.LiveInput.BaseLiveInputComponent liveInputComponent,
		                                            Components.NewtonComponent newtonComponent,
		                                            List<object> bundledCommands)
		{
		}
	}
}
