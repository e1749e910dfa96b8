/*
 * Holds a world's animation data for MessagePack under string keys: clips with no group, clips
 * belonging to groups, clip groups, live actor clips and live actions. A non-serialized cache,
 * exposed read-only as sceneAnimationClips, lists the playable top-level entries (standalone
 * clips, then groups). OnDeserialize rebuilds that cache after re-linking the clips to the world.
 * AddAnimationClip, AddAnimationClipGroup and Remove update the cache alongside the serialized
 * lists, whereas AddClipGroupDependencyTake and AddClipGroupStandalone touch only the serialized
 * lists. Dispose disposes each live action.
 */
using System;
using System.Collections.Generic;
using Entities.Abstractions;
using Entities.Abstractions.Generics;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Components.Animation;
using MessagePack;
using Serilog;


namespace Entities.Persistence.IWorld {
	[MessagePackObject(false)]
	public class WorldAnimationContainer : IDisposable {
		[IgnoreMember] private readonly ILogger _logger;

		/// <summary>
		/// Only clips without a clipGroupReference go here.
		/// </summary>
		[Key("sceneClips")]
		private readonly EventList<BaseClip> baseSceneClips = new EventList<BaseClip>();

		/// <summary>
		/// Clips owned by a group are stored here and never appear in the cache directly.
		/// </summary>
		[Key("sceneAnimationClips")]
		public readonly EventList<BaseClip> baseSceneGroupAnimationClips = new EventList<BaseClip>();
		

		[Key("sceneClipGroups")]
		private readonly EventList<ClipGroup> baseSceneClipGroups = new EventList<ClipGroup>();

		/// <summary>
		/// Runtime only: it is filled from baseSceneClips and baseSceneClipGroups and is absent
		/// after deserialization until OnDeserialize runs.
		/// </summary>
		[IgnoreMember]
		private readonly EventList<IClipPlayer> cachedSceneAnimationClips = new EventList<IClipPlayer>();

		[IgnoreMember]
		public IReadOnlyEventList<IClipPlayer> sceneAnimationClips => cachedSceneAnimationClips;

		[Key("liveClips")] public readonly EventList<LiveActorClip>     sceneLiveActorClips = new EventList<LiveActorClip>();
		[Key("sceneActions")] public readonly EventList<BaseLiveAction> sceneLiveActions    = new EventList<BaseLiveAction>();

		/// <summary>
		/// Not serialized, so OnDeserialize re-links it only when it was set before that call.
		/// </summary>
		[IgnoreMember] public IClipPlayer activeClipReference { get; set; }
		
		
		public IEventList GetSceneAnimationClipsEventListSource() => baseSceneClips;


		/// <summary>
		/// Constructor used by MessagePack, which falls back to the default logger.
		/// </summary>
		[SerializationConstructor] public WorldAnimationContainer() : this(Abstractions.Helper.Logger.GetLogger()) { }

		public WorldAnimationContainer(ILogger logger) {
			// The logger is used directly, so it must not be null.
			this._logger = logger.ForContext<WorldAnimationContainer>();
		}

		/// <summary>
		/// Searches for Live Action matching with an animatable component
		/// (could be an attribute of an entity, e.g. CC Head to Head)
		/// </summary>
		/// <returns>Live action instance or null if none matches</returns>
		public BaseLiveAction FindLiveActionFor(AnimatableComponent animatable) => sceneLiveActions.Find(x => x.liveTargetReference.component == animatable);
		
		/// <summary>
		/// Returns the first live action with this ProductID, cast. The result is null when none
		/// matches, and the cast throws InvalidCastException if the match is another type.
		/// </summary>
		public CoilProLiveAction GetCoilProLiveAction() => (CoilProLiveAction) sceneLiveActions.Find(x => x.ProductID == -1896110854);
			
		/// <summary>
		/// Searches for Live Action holding any reference to an animatable component
		/// (could be an attribute of an entity, e.g. CC Head to Head)
		/// </summary>
		/// <returns>Live action instance or null if none matches</returns>
		public BaseLiveAction FindAnyLiveActionFor(AnimatableComponent animatable) =>
			sceneLiveActions.Find(x => x.HaveAnyReferenceTo(animatable));

		/// <summary>
		/// Actions and clips are re-linked before the cache is rebuilt, so the cache holds
		/// world-linked entries.
		/// </summary>
		public void OnDeserialize(World world) {
			foreach (BaseAction baseAction in sceneLiveActions) {
				baseAction.Deserialize(world);
			}

			foreach (BaseLiveAction liveAction in sceneLiveActions) {
				liveAction.Deserialize(world);
			}

			foreach (BaseClip baseSceneClip in baseSceneClips) {
				baseSceneClip.Deserialize(world);
			}
			
			foreach (BaseClip groupDependencyClip in baseSceneGroupAnimationClips) {
				groupDependencyClip.Deserialize(world);
			}
			
			foreach (ClipGroup clipGroup in baseSceneClipGroups) {
				clipGroup.Deserialize(world);
			}

			cachedSceneAnimationClips.Clear();
			// Cache order is every standalone clip first, then every group.
			cachedSceneAnimationClips.AddRange(baseSceneClips.ConvertAll(x => (IClipPlayer) x));
			cachedSceneAnimationClips.AddRange(baseSceneClipGroups.ConvertAll(x => (IClipPlayer) x));

			foreach (LiveActorClip sceneLiveActorClip in sceneLiveActorClips) {
				sceneLiveActorClip.Deserialize(world);
			}

			activeClipReference?.Deserialize(world);
		}

		/// <summary>
		/// For example, a clip whose clipGroupReference is null joins baseSceneClips and the cache.
		/// A clip with a group reference joins only baseSceneGroupAnimationClips. Either way, a
		/// clip already present is ignored.
		/// </summary>
		public void AddAnimationClip(AnimationClip clip) {
			if (clip.clipGroupReference == null) {
				if (!baseSceneClips.Contains(clip)) {
					baseSceneClips.Add(clip);
					cachedSceneAnimationClips.Add(clip);
				}
			}
			else {
				if (!baseSceneGroupAnimationClips.Contains(clip)) {
					baseSceneGroupAnimationClips.Add(clip);
				}
			}
		}

		public void AddAnimationClipGroup(ClipGroup clipGroup) {
			if (!baseSceneClipGroups.Contains(clipGroup)) {
				baseSceneClipGroups.Add(clipGroup);

				// Create dependency -> the group's clips are kept in baseSceneGroupAnimationClips
				foreach (AnimationClip clip in clipGroup.GetClips()) {
					// The group's clips are added without a Contains check, so a clip already in
					// the list is added again.
					baseSceneGroupAnimationClips.Add(clip);
				}

				cachedSceneAnimationClips.Add(clipGroup);
			}
		}

		public void AddClipGroupDependencyTake(AnimationClip clip) {
			baseSceneGroupAnimationClips.Add(clip);
		}
		
		public void AddClipGroupStandalone(ClipGroup clipGroup) {
			baseSceneClipGroups.Add(clipGroup);
		}

		public void AddAnimationClips(IEnumerable<IClipPlayer> clips) {
			foreach (IClipPlayer clip in clips) {
				if (clip is AnimationClip animationClip) {
					AddAnimationClip(animationClip);
				}
				else if (clip is ClipGroup clipGroup) {
					AddAnimationClipGroup(clipGroup);
				}
			}
		}

		/// <summary>
		/// Only standalone clips are removed here, because an AnimationClip that lives only in the
		/// group list is not touched. Removing a group also removes each of its clips from
		/// baseSceneGroupAnimationClips.
		/// </summary>
		public void Remove(IClipPlayer clip) {
			if (clip is AnimationClip animationClip) {
				if (baseSceneClips.Contains(animationClip)) {
					baseSceneClips.Remove(animationClip);
					if (cachedSceneAnimationClips.Contains(clip)) 
						cachedSceneAnimationClips.Remove(clip);
				}
			}
			else if (clip is ClipGroup clipGroup) {
				if (baseSceneClipGroups.Contains(clipGroup)) {
					baseSceneClipGroups.Remove(clipGroup);

					foreach (AnimationClip groupClip in clipGroup.GetClips()) {
						baseSceneGroupAnimationClips.Remove(groupClip);
					}

					if (cachedSceneAnimationClips.Contains(clipGroup)) 
						cachedSceneAnimationClips.Remove(clipGroup);
				}
			}
			else {
				_logger.Warning("It was neither a Clip nor a Clip Group!");
			}
		}

		/// <summary>
		/// Leaves baseSceneGroupAnimationClips and baseSceneClipGroups as they are, and it does not
		/// dispose the live actions it drops.
		/// </summary>
		public void Clear() {
			baseSceneClips.Clear();
			cachedSceneAnimationClips.Clear();

			sceneLiveActions.Clear();
			sceneLiveActorClips.Clear();

			activeClipReference = null;
		}

		/// <summary>
		/// Disposes each live action but leaves every list filled.
		/// </summary>
		public void Dispose() {
			foreach (BaseLiveAction baseSceneLiveAction in sceneLiveActions) {
				baseSceneLiveAction.Dispose();
			}
		}
	}
}
