/*
 * Queries a world's entities by root entity type, visibility or component, collects distinct
 * live-input devices, and finds the actor clip driving an entity. Both the device and clip lookups
 * prefer the world's active clip and fall back to world-level data when there is none.
 */
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntityTypes.Enums;
using Serilog;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Helper
{
	public static class WorldHelper
	{
		public static IEnumerable<T> GetAllEntitiesWithComponent<T>(this Persistence.IWorld.IWorldOfEntities world) where T : EntityComponent
		{
			return world.Entities.GetAllEntitiesWithComponent<T>();
		}

		public static IEnumerable<T> GetAllEntitiesWithComponent<T>(this IEnumerable<Entity> entities) where T : EntityComponent
		{
			// Entities without a T are filtered out first, so GetComponent is only called where
			// the component exists.
			return entities
					.Where(x => x.TryGetComponent<T>(out var component))
					.Select(x => x.GetComponent<T>());
		}

		/// <summary>
		/// Matches on each entity's root type, not on the entity's own type.
		/// </summary>
		public static List<Entity> GetActors(this Persistence.IWorld.IWorldOfEntities world) => world.Entities.Where(x => x.root.GetEntityType() == EntityType.Actor).ToList();

		public static List<Entity> GetCharacters(this Persistence.IWorld.IWorldOfEntities world) => world.Entities.Where(x => x.root.GetEntityType() == EntityType.Character).ToList();

		public static IEnumerable<Entity> GetVisibleActorsAndCharacters(this Persistence.IWorld.IWorldOfEntities world)
		{
			return world.Entities
				.Where(entity => entity.root.GetEntityType() == EntityType.Actor || entity.root.GetEntityType() == EntityType.Character)
				.Where(entity => entity.root.TryGetComponentInChildren<AnimatableComponent>(out var animatable) && animatable.IsVisible);
		}

		public static IEnumerable<Entity> GetVisibleActorsAndCharacters(this Persistence.IWorld.IWorldOfEntities world, string entityName)
		{
			return world.GetVisibleActorsAndCharacters()
				.Where(entity => entity.root.name == entityName);
		}

		public static IEnumerable<BaseLiveInputComponent> GetUniqueLiveInputComponents(this Persistence.IWorld.IWorldOfEntities world, ExposedEntityOptions options)
		{
			if (world.TryGetActiveClip(out var clip))
			{
				return clip.GetUniqueLiveInputComponents();
			}
			else
			{
				// A set, so a device paired to several actors or hubs appears once.
				HashSet<BaseLiveInputComponent> list = new();
				// Only exposed entities of type Actor are read, through their NewtonComponent
				// pairings.
				foreach (var actor in world.GetWorldExposedEntities(options).Where(x => x.GetEntityType() == EntityType.Actor).Select(x => x.GetComponent<NewtonComponent>()))
				{
					if (actor.TryGetPairedBodyCapture(out var captureHub))
						list.Add(captureHub.device);
					if (actor.TryGetPairedSmartgloveLeft(out var leftGloveHub))
						list.Add(leftGloveHub.device);
					if (actor.TryGetPairedSmartgloveRight(out var rightGloveHub))
						list.Add(rightGloveHub.device);
					if (actor.TryGetPairedFaceCapture(out var faceHub))
						list.Add(faceHub.device);
					if (actor.TryGetPairedCoilPro(out var coilHub))
						list.Add(coilHub.device);
				}
				return list;
			}
		}

		public static bool TryGetActorClip(this Entity entity, out IActorClip foundActorClip)
		{
			foundActorClip = null;
			// A null entity or one without a world yields false with a null result.
			if (entity == null || entity.world == null) return false;

			if (entity.world.TryGetActiveClip(out var clip))
			{
				foreach (var tempClip in clip.GetClips())
				{
					if (tempClip is IActorClip actorClip)
					{
						// Compares by guid; the first matching actor clip wins.
						if (actorClip.TryGetMainTargetEntity(out var entityInClip) && entityInClip.guid == entity.guid)
						{
							foundActorClip = actorClip;
							break;
						}
					}
				}
			}
			else
			{
				// Without an active clip, the world's live actor clip for this entity is used.
				foundActorClip = (entity.world as Persistence.World).GetLiveActorClip(entity);
			}
			return foundActorClip != null;
		}
	}
}
