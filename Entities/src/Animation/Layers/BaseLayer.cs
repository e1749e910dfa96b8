/*
 * Abstract, MessagePack-serialized animation layer that binds an action to the components it
 * animates through a keyed list of animatable references, with mainTarget mirrored into the first
 * entry by an event handler. When the action changes, subclasses call OnActionSet or the key
 * added/removed hooks to rebuild or adjust that list while keeping targets already chosen. After
 * loading, Deserialize and ResolveDependencies rebuild component references from the world.
 * Playback is split into abstract reset, animation, simulation and constraint passes over a span
 * of references, and constraints are found and added by matching a reference key and a component
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes;
using MessagePack;
using Serilog;
using IWorld = Entities.Persistence.IWorld;

namespace Entities.Animation.Layers
{
	/// <summary>
	/// Union keys 0 and 1 let a BaseLayer be stored polymorphically as either subtype; changing
	/// them breaks reading data written with the current keys.
	/// </summary>
	[MessagePackObject]
	[Union(0, typeof(TimeActionInstanceLayer))]
	[Union(1, typeof(LiveTimeActionReferenceLayer))]
	public abstract class BaseLayer : IDisposable, IHaveGuid
	{
		[Key("guid")] public Guid guid { get; protected set; }

		[IgnoreMember] private readonly ILogger _logger;
		[IgnoreMember] public abstract BaseAction action { get; }
		/// <summary>
		/// Write-only: data under the "range" key is copied into range only when its duration is
		/// above zero, so a zero-length stored range leaves the default range untouched.
		/// </summary>
		[Key("range")] public TimeRange rangeLegacy { set => BackCompatibilityCopyRangeFrom(value); } // Keep solo for backwards compation

		private void BackCompatibilityCopyRangeFrom(TimeRange value)
		{
			if (value.duration.GetSeconds() > 0) range.CopyFrom(value);
		}
		
		[Key("active")] public bool isLayerActive = true;

        [IgnoreMember, ExposedProperty("Name", false, false)]
        public virtual string FriendlyName => action?.name ?? "Empty Layer";

        [Key("mainTarget")]
        public ComponentReference<AnimatableComponent> mainTarget { get; private set; } =
            new ComponentReference<AnimatableComponent>();

        [Key("animatables")]
		[ExposedPropertyList("Animatables", false, false, true,typeof(AnimatableReference),null,"GetFriendlyName")] public readonly EventList<AnimatableReference> animatables =
			new EventList<AnimatableReference> {new AnimatableReference("*MainTarget*")};

		[Key("curveShortcuts")]
		[ExposedPropertyList("Favourites", true, true, true, typeof(CurveReference), null,"GetFriendlyName")]
		public EventList<CurveReference> curveShortcuts { get; private set; } = new EventList<CurveReference>();

		[Key("BlendMode")]
		[ExposedProperty("Blend mode",false,false)]
		public BlendMode blendMode { get; set; } = BlendMode.Replace;
		
		
		[Key("Blend")] public IAnimationCurve blend { get; set; } = new FloatCurve(0, CurveKeyType.SMALL,
			TimeLong.zero, 100, false, 4);

		/// <summary>
		/// The exposed setter goes through CopyRangeFrom, so edits copy values into this existing
		/// instance instead of replacing the object.
		/// </summary>
		[Key("rangeLong")] [ExposedProperty("Range", false, false, customSetter = nameof(CopyRangeFrom))]public TimeRangeLong range = new TimeRangeLong();
        public event System.EventHandler onChangeRequested;

		public  void CopyRangeFrom(TimeRangeLong newRange) => range.CopyFrom(newRange);
        [Key("holdlastframe")]
		[ExposedProperty("Hold Last Frame", false, false)]
        public bool holdLastFrame = false;

        /// <summary>
        /// A fresh unique guid is made here; SetGuid or the keyed guid property can replace it
        /// later.
        /// </summary>
        public BaseLayer()
		{
			_logger = Logger.GetLogger<BaseLayer>();
			guid = GuidFactory.GenerateUniqueGuid();
			mainTarget.onValueChange += MainTarget_onValueChange;
		}


		/// <summary>
		/// Builds all the target references from the world.
		/// </summary>
		public virtual void ResolveDependencies(Entities.Persistence.IWorld.IWorldOfEntities world)
		{
			// Live actions are skipped, so only non-live actions resolve their own dependencies
			// against the world.
			mainTarget.Deserialize(world);
			foreach (var animatable in animatables)
			{
				animatable.target.Deserialize(world);
			}

			if(action != null && !(action is BaseLiveAction))
			{
				action.ResolveDependencies(world);
			}
		}

		public virtual string GetFriendlyName()
		{
			return FriendlyName;
		}
        
        public void SetMainTarget(AnimatableComponent component, List<object> bundledCommands = null)
        {
	        // Assigning mainTarget raises onValueChange, which also writes the component into
	        // animatables[0]; the action's own first reference is then set too. The property path
	        // and the component guid string are appended to bundledCommands only when an action
	        // exists.
	        mainTarget.component = component;
            if (action != null)
            {
	            action.animatables[0].target.component = component;
	            bundledCommands?.AddRange(new object[]
				{
         
		            ExposedPropertyFactory.BuildUniquePropertyTargetPath(action,"animatables",0,"target"),
		            new[] { component.guid.ToString() },
	            });
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public AnimatableReference GetAnimatableTarget(string key)
        {
	        // Returns the first reference whose key matches; callers treat null as no match.
	        return 
		        animatables.Find(x => x.key == key);
        }
        
        public bool TryGetAnimatableTargetLiveComponent<T>(string key, out T liveComponent) where T : BaseLiveInputComponent
        {
	        liveComponent = null;
	        var target = GetAnimatableTarget(key);
	        
	        return target != null && target.TryGetTargetEntityComponentWithInterface(out liveComponent);
        }

        public bool TryGetAnimatableTargetWithInterface<T>(string key, out T component) where T : EntityComponent
        {
	        component = null;
	        var target = GetAnimatableTarget(key);
	        
	        return target != null
				&& target.TryGetTargetEntityComponentWithInterface(out component);
        }

        public bool TryGetMainTargetEntityComponent<T>(out T entityComponent) where T : EntityComponent
        {
	        // The return value is ignored: a null entity makes entityComponent null and the method
	        // returns false.
	        TryGetMainTargetEntity(out Entity entity);
	        entityComponent = entity?.GetComponent<T>();
	        return entityComponent != null;
        }

        public bool TryGetMainTargetEntity(out Entity entity)
        {
	        entity = mainTarget?.component?.entity;
	        return entity != null;
        }

        public void RaiseChangeRequested()
		{
			onChangeRequested?.Invoke(this, EventArgs.Empty);
        }

		/// <summary>
		/// Keeps entry 0 of animatables in step with mainTarget; nothing happens when the list is
		/// empty.
		/// </summary>
		private void MainTarget_onValueChange(object sender, AnimatableComponent e)
		{
			if (animatables.Count > 0)
			{
				animatables[0].target.component = e;
			}
		}

        /// <summary>
        /// Rebuilds animatables to follow the action's keys, snapshotting the old list first
        /// because it is cleared. Example: old [A→comp1, B→id only], action keys [A, C] gives
        /// A→comp1 and C→the action's own component, and B is dropped. A kept key without a live
        /// component carries over only its stored id, for later resolution.
        /// </summary>
        protected void OnActionSet()
		{
			List<AnimatableReference> oldReferences = new List<AnimatableReference>(animatables);
			animatables.Clear();

			if (action != null)
			{
				foreach (var referenceKey in action.animatables)
				{
					var existingReference = oldReferences.Find((x) => x.GetKey() == referenceKey.GetKey());

					AnimatableReference newReference = new AnimatableReference(referenceKey.GetKey());

					if (existingReference != null)
					{
						if (existingReference.target.component != null)
						{
							newReference.target.component = existingReference.target.component;
						}
						else
						{
							newReference.target.External_UpdateId(existingReference.target.ComponentID);
						}
					}
					else
					{
						newReference.target.component = referenceKey.target.component;
					}

					animatables.Add(newReference);
				}
			}
		}

		protected void OnAnimatableReferenceKeyAdded(BaseAnimatableReference reference)
		{
			// A new key copies the action's component, but the key equal to
			// action.targetReferenceKey is overridden with the main target; action must be
			// non-null here.
			var newReference = new AnimatableReference(reference.GetKey(), reference.target.component);
			animatables.Add(newReference);
			if (reference.GetKey() == action.targetReferenceKey)
			{
				newReference.target.component = mainTarget.component;
			}
		}

		protected void OnAnimatableReferenceKeyRemoved(BaseAnimatableReference reference)
		{
			var toremove = animatables.Find((x) => x.key == reference.GetKey());
			animatables.Remove(toremove);
		}
		
		internal abstract void ResetDriversAndConstraints(ReadOnlySpan<BaseAnimatableReference> animatables);

		internal abstract void PlayAnimationPass(TimeLong time, ReadOnlySpan<BaseAnimatableReference> animatables, bool inClipSpace = true, bool forcePlay = false);

		internal virtual bool PlayDirectDataAssignmentIfAvailable(TimeLong time, ReadOnlySpan<BaseAnimatableReference> animatables) {
			// True only when the action is a live action that supports direct data assignment and
			// that assignment reports success; otherwise false.
			return action is BaseLiveAction {HasDirectDataAssignment: true} liveAction && liveAction.DirectDataAssignment(animatables, time);
		}

		internal abstract void PlaySimulationsPass(TimeLong time, ReadOnlySpan<BaseAnimatableReference> animatables);
		
		internal abstract void PlayConstraints(TimeLong time, ReadOnlySpan<BaseAnimatableReference> animatables);

		/// <summary>
		/// Copies keys and live components only; a source reference whose component is unresolved
		/// becomes a reference with no component.
		/// </summary>
		public void CloneAnimatables(BaseLayer sourceLayer)
		{
			animatables.Clear();

			foreach (var referenceKey in sourceLayer.animatables)
			{
				animatables.Add(new AnimatableReference(referenceKey.GetKey(),referenceKey.target.component));
			}
		}

		public virtual void Deserialize(Entities.Persistence.IWorld.IWorldOfEntities world)
		{
			animatables.ForEach((a) => a.Deserialize(world));
			mainTarget.Deserialize(world);
			// Removing before adding keeps exactly one subscription, even if the handler was
			// already attached by the constructor.
			mainTarget.onValueChange -= MainTarget_onValueChange;
			mainTarget.onValueChange += MainTarget_onValueChange;
			// Data that stored no shortcut list yields null here, so an empty list is substituted.
			if (curveShortcuts == null)
			{
				curveShortcuts = new EventList<CurveReference>();
			}
		}

		public virtual void Dispose()
		{
			// Only unhooks the main target handler; the references themselves are left as they
			// are.
			mainTarget.onValueChange -= MainTarget_onValueChange;
		}

		public void SetGuid(Guid guid)
		{
			this.guid = guid;
		}

		public bool TryGetFirstLayerLiveInputComponent<T>(out T liveInputComponent) where T : BaseLiveInputComponent
		{
			liveInputComponent = null;
			// Stops at the first reference, in list order, whose target provides T.
			foreach (var animatableTarget in animatables)
			{
				if (animatableTarget.TryGetTargetEntityComponentWithInterface(out liveInputComponent))
				{
					break;
				}
			}

			return liveInputComponent != null;
		}

		public IEnumerable<T> GetAllLayerLiveInputComponents<T>() where T : BaseLiveInputComponent
		{
			// The HashSet collapses duplicates when several references point to the same
			// component.
			var liveInputComponents = new HashSet<T>();
			foreach (var animatableTarget in animatables)
			{
				if (animatableTarget.TryGetTargetEntityComponentWithInterface(out T liveInputComponent))
				{
					liveInputComponents.Add(liveInputComponent);
				}
			}

			return liveInputComponents;
		}

		public bool TryGetKeyForAnimatable(AnimatableComponent animatable, out string key)
		{
			if (animatables.Count > 0)
			{
				// Matches by component identity and returns that reference's key.
				var material = animatables.Find((l) => l.target.component == animatable);
				if (material != null)
				{
					key = material.key;
					return true;
				}
			}

			// On no match, key still receives the entity's name while the method returns false.
			key = animatable.entity.name;
			return false;
		}

		public T[] GetConstraints<T>() where T : BaseConstraint
		{
			// Null when the layer has no action.
			return action?.baseConstraints.GetConstraintsByType<T>();
		}

		public T[] GetConstraints<T>(Entity entity) where T : BaseConstraint
		{
			if (action == null)
			{
				_logger.Error("GetConstraints<T>: Layer have no action.");
				return null;
			}
			if (entity == null)
			{
				_logger.Error("GetConstraints<T> : Entity is null");
				return null;
			}

			List<T> constraints = new List<T>();

			var props = "";
			var key = "";

			// key stays "" only when no AnimatableComponent is found in the entity's parents; then
			// the unresolved-path branch returns an empty array.
			var animatable = entity?.GetComponentInParent<AnimatableComponent>();

			if (animatable != null && TryGetKeyForAnimatable(animatable, out key))
			{
				props = animatable.GetPathForEntity(entity);
			}

			if (key == "")
			{
				_logger.Error(entity.name + " path unresolved.");
				return constraints.ToArray();
			}

			var baseConstraints = action.baseConstraints.GetConstraintsByType<T>();

			foreach (var constraint in baseConstraints)
			{
				constraint.GetComponentReference(out var constraintPath, out var constraintKey);

				// A constraint matches when its key equals the layer key and its path starts with
				// the entity's path. Example: props "Arm/Hand" matches "Arm/Hand/Finger", while
				// "Body/Arm/Hand" contains props but fails the prefix check.
				if (constraintKey == key && constraintPath.Contains(props))
				{
					if (constraintPath.Substring(0, props.Length) == props)
					{
						constraints.Add(constraint);
					}
				}
			}

			return constraints.ToArray();
		}
		

		public T AddConstraintIfNotExist<T>(Entity entity, List<object> bundledCommands = null) where T : BaseConstraint, new()
		{
			// Reuses the first existing constraint of type T for the entity and creates one only
			// when none is found.
			var constraintPresetArray = GetConstraints<T>(entity);

			if (constraintPresetArray.Length > 0)
			{
				return constraintPresetArray[0];
			}

			return AddConstraint<T>(entity, bundledCommands);
		}

		private T AddConstraint<T>(Entity entity, List<object> bundledCommands) where T : BaseConstraint, new()
		{
			// The key comes from the AnimatableComponent on the entity's root; a root this layer
			// does not reference throws instead of creating an unkeyed constraint.
			var target = entity.root.GetComponent<AnimatableComponent>();
			if (!TryGetKeyForAnimatable(target, out var key))
			{
				throw new NotImplementedException(target?.Name + " is not referenced in " + FriendlyName);
			}

			T constraint = new T();

			var componentType = constraint.GetConstraintComponentType();
			var targetComponent = entity.GetComponent(componentType);

			var referenceKey = key;
			// The reference is the path from the root animatable to the entity component of the
			// constraint's declared type, stored with the key before the constraint is added to
			// the action.
			var referencePath = target.GetPathForComponent(targetComponent);

			constraint.SetComponentReference(referencePath, referenceKey);
			_logger.Information("New " + typeof(T).ToString() + " for " + referenceKey + "|" + referencePath);
			action.AddConstraint(constraint);

			return constraint;
		}
	}
}
