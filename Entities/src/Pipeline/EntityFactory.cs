/*
 * Builds ready-to-use worlds and entities (procedural cubes, landmark and skeleton rigs, device
 * ghosts on a Newton character, a Coil Pro prop) and serves character worlds, meshes, materials
 * and poses loaded from EntitiesResources. Each resource is deserialized through WorldSerializer
 * on first request into a static field, and later requests are answered from that field. Worlds
 * come back through WorldSerializer.Clone and meshes and materials as MeshagePack-keyed copies
 * into fresh objects, while poses, the Coil Pro mesh and the GetCached*World results hand out the
 * shared instance itself. Every ghost and hand-only factory starts from LoadNewtonWorld, takes its
 * first root entity and then configures its NewtonComponent. Only the Newton world load in
 * LoadNewtonWorld and the keyed Newton resource dictionary are guarded by s_cacheObjectsLock.
 */
using Entities.Character;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Material;
using Entities.Components.Mesh;
using Entities.Enumerators;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Pipeline
{
	/// <summary>
	/// All members are static and the class holds no instance state; the caches are the private
	/// static fields at the end of the class, and nothing in the class sets a filled cache back to
	/// null, so once loaded they live for the rest of the process.
	/// </summary>
	public class EntityFactory
	{
		/// <summary>
		/// Set by the first GetNewtonHeadMeshComponent call, so the teeth scaling in that method
		/// runs once per process rather than once per returned copy.
		/// </summary>
		private static bool s_newtonHeadMeshCacheEditedOnce;
		/// <summary>
		/// Factor applied to the Z of each head-mesh vertex that belongs to materials 0, 2 and 3;
		/// for example a vertex at Z = 0.02 ends at 0.02 × 0.95 = 0.019.
		/// </summary>
		private const float NEWTON_HEAD_MESH_TEETH_SCALE_Z = 0.95f;
		/// <summary>
		/// The world holds only the one root entity created here, so the loop over all entities in
		/// the world gives just that entity its cube mesh.
		/// </summary>
		public static World CreateCubeWorld(string name = "Cube")
		{
			World world = new World();
			Entity entity = CreateEntityWithTransform(name);
			world.AddEntityAsRoot(entity);
			foreach (Entity entity2 in new AllEntitiesInWorldEnumerable(world))
			{
				AddCubeMeshToEntity(entity2);
			}
			return world;
		}
		/// <summary>
		/// Builds a flat rig: one transform entity per landmark name, created in array order and
		/// parented directly under the root with SetParent(..., false); the dots component is set
		/// up only after every child exists.
		/// </summary>
		public static World CreateMediaPipeSphereManWorld(string name = "MediaPipeSphereMan")
		{
			// The 33 landmark names; each becomes a child entity of the root with exactly that
			// name.
			string[] array = new string[]
			{
				"nose",
				"left_eye_inner",
				"left_eye",
				"left_eye_outer",
				"right_eye_inner",
				"right_eye",
				"right_eye_outer",
				"left_ear",
				"right_ear",
				"mouth_left",
				"mouth_right",
				"left_shoulder",
				"right_shoulder",
				"left_elbow",
				"right_elbow",
				"left_wrist",
				"right_wrist",
				"left_pinky",
				"right_pinky",
				"left_index",
				"right_index",
				"left_thumb",
				"right_thumb",
				"left_hip",
				"right_hip",
				"left_knee",
				"right_knee",
				"left_ankle",
				"right_ankle",
				"left_heel",
				"right_heel",
				"left_foot_index",
				"right_foot_index"
			};
			World world = new World();
			Entity entity = CreateEntityWithTransform(name);
			world.AddEntityAsRoot(entity);
			foreach (string name2 in array)
			{
				Entity entity2 = CreateEntityWithTransform(name2);
				entity2.SetParent(entity, false);
			}
			// InitEntity and SetLandmarks are called after all children are attached, and the
			// AnimatableComponent reference is filled in last.
			MediaPipeDotsComponent mediaPipeDotsComponent = entity.AddComponent<MediaPipeDotsComponent>();
			mediaPipeDotsComponent.InitEntity(entity);
			mediaPipeDotsComponent.SetLandmarks();
			mediaPipeDotsComponent.animatableComponentReference.component = entity.AddComponent<AnimatableComponent>();
			return world;
		}
		public static World CreateMediaPipeSkeletonManWorld(string name = "MediaPipeSkeletonMan")
		{
			// Each entry is "parent:child". The first uses the root's own name as parent so hip
			// hangs under the root; every later parent must already be attached, because entries
			// are processed in order and the parent is looked up in the hierarchy built so far.
			// For example "hip:chest" works only because "name:hip" came earlier.
			string[] array = new string[]
			{
				name + ":hip",
				"hip:right_hip",
				"right_hip:right_knee",
				"right_knee:right_ankle",
				"right_ankle:right_toe",
				"hip:left_hip",
				"left_hip:left_knee",
				"left_knee:left_ankle",
				"left_ankle:left_toe",
				"hip:chest",
				"chest:head",
				"chest:right_shoulder",
				"right_shoulder:right_elbow",
				"right_elbow:right_wrist",
				"chest:left_shoulder",
				"left_shoulder:left_elbow",
				"left_elbow:left_wrist"
			};
			World world = new World();
			Entity entity = CreateEntityWithTransform(name);
			world.AddEntityAsRoot(entity);
			foreach (string text in array)
			{
				// Split on ':' gives [parent, child]; an entry with no ':' would make array3[1]
				// throw IndexOutOfRangeException.
				string[] array3 = text.Split(':', StringSplitOptions.None);
				string parent = array3[0];
				string name2 = array3[1];
				Entity entity2 = CreateEntityWithTransform(name2);
				// Single searches the whole hierarchy under the root, root included, and throws if
				// no entity or more than one matches. Bone names must therefore be unique and
				// differ from the root's name: a root named "hip" would get a child "hip", and the
				// lookup for "hip:right_hip" would then find two matches.
				entity2.SetParent(new AllEntitiesInHierarchyEnumerable(entity).Single((Entity x) => x.name == parent), false);
			}
			// References to AnimatableComponent and HumanoidComponent are assigned before SetBones
			// and SetHumanoidBoneReferences run, and SetAsReferencePose is called only after both
			// bone calls.
			MediaPipeSkeletonComponent mediaPipeSkeletonComponent = entity.AddComponent<MediaPipeSkeletonComponent>();
			mediaPipeSkeletonComponent.InitEntity(entity);
			mediaPipeSkeletonComponent.animatableComponentReference.component = entity.AddComponent<AnimatableComponent>();
			mediaPipeSkeletonComponent.humanoidComponentReference.component = entity.AddComponent<HumanoidComponent>();
			mediaPipeSkeletonComponent.SetBones();
			mediaPipeSkeletonComponent.SetHumanoidBoneReferences();
			mediaPipeSkeletonComponent.humanoidComponentReference.component.SetAsReferencePose();
			return world;
		}
		/// <summary>
		/// Same construction as CreateMediaPipeSphereManWorld with the same 33 names, but set up
		/// through VisionLandmarksComponent.
		/// </summary>
		public static World CreateVisionLandmarksWorld(string name = "VisionLandmarks")
		{
			string[] array = new string[]
			{
				"nose",
				"left_eye_inner",
				"left_eye",
				"left_eye_outer",
				"right_eye_inner",
				"right_eye",
				"right_eye_outer",
				"left_ear",
				"right_ear",
				"mouth_left",
				"mouth_right",
				"left_shoulder",
				"right_shoulder",
				"left_elbow",
				"right_elbow",
				"left_wrist",
				"right_wrist",
				"left_pinky",
				"right_pinky",
				"left_index",
				"right_index",
				"left_thumb",
				"right_thumb",
				"left_hip",
				"right_hip",
				"left_knee",
				"right_knee",
				"left_ankle",
				"right_ankle",
				"left_heel",
				"right_heel",
				"left_foot_index",
				"right_foot_index"
			};
			World world = new World();
			Entity entity = CreateEntityWithTransform(name);
			world.AddEntityAsRoot(entity);
			foreach (string name2 in array)
			{
				Entity entity2 = CreateEntityWithTransform(name2);
				entity2.SetParent(entity, false);
			}
			VisionLandmarksComponent visionLandmarksComponent = entity.AddComponent<VisionLandmarksComponent>();
			visionLandmarksComponent.InitEntity(entity);
			visionLandmarksComponent.SetLandmarks();
			visionLandmarksComponent.animatableComponentReference.component = entity.AddComponent<AnimatableComponent>();
			return world;
		}
		public static World CreateVisionSkeletonWorld(string name = "VisionSkeleton")
		{
			// Same "parent:child" scheme as the MediaPipe skeleton, with 20 entries instead of 17:
			// a neck between chest and head and a clavicle between chest and each shoulder.
			string[] array = new string[]
			{
				name + ":hip",
				"hip:right_hip",
				"right_hip:right_knee",
				"right_knee:right_ankle",
				"right_ankle:right_toe",
				"hip:left_hip",
				"left_hip:left_knee",
				"left_knee:left_ankle",
				"left_ankle:left_toe",
				"hip:chest",
				"chest:neck",
				"neck:head",
				"chest:right_clavicle",
				"right_clavicle:right_shoulder",
				"right_shoulder:right_elbow",
				"right_elbow:right_wrist",
				"chest:left_clavicle",
				"left_clavicle:left_shoulder",
				"left_shoulder:left_elbow",
				"left_elbow:left_wrist"
			};
			World world = new World();
			Entity entity = CreateEntityWithTransform(name);
			world.AddEntityAsRoot(entity);
			foreach (string text in array)
			{
				string[] array3 = text.Split(':', StringSplitOptions.None);
				string parent = array3[0];
				string name2 = array3[1];
				Entity entity2 = CreateEntityWithTransform(name2);
				// Same lookup rule as the MediaPipe skeleton: the parent name must match exactly
				// one entity already attached.
				entity2.SetParent(new AllEntitiesInHierarchyEnumerable(entity).Single((Entity x) => x.name == parent), false);
			}
			// Component setup follows the same order as the MediaPipe skeleton: references first,
			// then SetBones, SetHumanoidBoneReferences and finally SetAsReferencePose.
			VisionSkeletonComponent visionSkeletonComponent = entity.AddComponent<VisionSkeletonComponent>();
			visionSkeletonComponent.InitEntity(entity);
			visionSkeletonComponent.animatableComponentReference.component = entity.AddComponent<AnimatableComponent>();
			visionSkeletonComponent.humanoidComponentReference.component = entity.AddComponent<HumanoidComponent>();
			visionSkeletonComponent.SetBones();
			visionSkeletonComponent.SetHumanoidBoneReferences();
			visionSkeletonComponent.humanoidComponentReference.component.SetAsReferencePose();
			return world;
		}
		/// <summary>
		/// Base builder used by most factories here: a named entity whose only component is a
		/// TransformComponent.
		/// </summary>
		public static Entity CreateEntityWithTransform(string name)
		{
			Entity entity = new Entity(name);
			entity.AddComponent<TransformComponent>();
			return entity;
		}

		/// <summary>
		/// Starts from a Newton clone with an actor profile, tags it with a GhostComponent carrying
		/// the suit's DeviceID and stores that ghost in the NewtonComponent's reference.
		/// AddComponentIfNotExist reuses an AnimatableComponent if the loaded Newton already has
		/// one.
		/// </summary>
		public static Entity CreateSmartsuitGhost(string name, SmartsuitProComponent smartsuitProComponent, EntityVisibilityState initialState = EntityVisibilityState.GHOST)
		{
			Entity entityWithActorProfile = CreateEntityWithActorProfile();
			entityWithActorProfile.Rename(name);
			GhostComponent ghostComponent = entityWithActorProfile.AddComponent<GhostComponent>();
			ghostComponent.UserProductID = smartsuitProComponent.DeviceID;
			entityWithActorProfile.GetComponent<NewtonComponent>().ghostComponentReference.component = ghostComponent;
			entityWithActorProfile.AddComponentIfNotExist<AnimatableComponent>().SetEntityVisibilityState(initialState);
			return entityWithActorProfile;
		}

		/// <summary>
		/// Uses a Newton prepared for only the glove's side, chosen by IsRight; no
		/// ActorProfileComponent is added, unlike the suit, face and body ghosts.
		/// </summary>
		public static Entity CreateSmartglovesGhost(string name, SmartglovesComponent smartglovesComponent, EntityVisibilityState initialState = EntityVisibilityState.GHOST)
		{
			Entity entity;
			if (smartglovesComponent.IsRight)
			{
				entity = CreateNewtonEntityWithRightHandOnly();
			}
			else
			{
				entity = CreateNewtonEntityWithLeftHandOnly();
			}
			entity.Rename(name);
			entity.AddComponentIfNotExist<AnimatableComponent>().SetEntityVisibilityState(initialState);
			GhostComponent ghostComponent = entity.AddComponent<GhostComponent>();
			ghostComponent.UserProductID = smartglovesComponent.DeviceID;
			entity.GetComponent<NewtonComponent>().ghostComponentReference.component = ghostComponent;
			return entity;
		}

		/// <summary>
		/// Same setup as the suit ghost, then turns the Newton face on and hides the
		/// NewtonComponent's main mesh.
		/// </summary>
		public static Entity CreateFaceCaptureGhost(string name, FaceCaptureComponent faceCaptureComponent, EntityVisibilityState initialState = EntityVisibilityState.GHOST)
		{
			Entity entityWithActorProfile = CreateEntityWithActorProfile();
			entityWithActorProfile.Rename(name);
			GhostComponent ghostComponent = entityWithActorProfile.AddComponent<GhostComponent>();
			ghostComponent.UserProductID = faceCaptureComponent.DeviceID;
			entityWithActorProfile.GetComponent<NewtonComponent>().ghostComponentReference.component = ghostComponent;
			entityWithActorProfile.AddComponentIfNotExist<AnimatableComponent>().SetEntityVisibilityState(initialState);
			entityWithActorProfile.GetComponent<NewtonComponent>().SetShowNewtonFace(true);
			entityWithActorProfile.GetComponent<NewtonComponent>().meshComponent.Visible = false;
			return entityWithActorProfile;
		}

		// Creates a new entity for a ghost of a BodyCapture (const. by its BodyCaptureLiveInputComponent) to be placed on Newton.
		public static Entity CreateBodyCaptureGhost(string name, BaseLiveInputComponent liveInputComponent, EntityVisibilityState initialState = EntityVisibilityState.GHOST)
		{
			Entity entityWithActorProfile = CreateEntityWithActorProfile();
			entityWithActorProfile.Rename(name);
			GhostComponent ghostComponent = entityWithActorProfile.AddComponent<GhostComponent>();
			ghostComponent.UserProductID = liveInputComponent.DeviceID;
			entityWithActorProfile.GetComponent<NewtonComponent>().ghostComponentReference.component = ghostComponent;
			entityWithActorProfile.AddComponentIfNotExist<AnimatableComponent>().SetEntityVisibilityState(initialState);
			// Unlike CreateFaceCaptureGhost, this turns the Newton face off and leaves
			// meshComponent.Visible as the Newton preparation left it.
			entityWithActorProfile.GetComponent<NewtonComponent>().SetShowNewtonFace(false);
			return entityWithActorProfile;
		}

		/// <summary>
		/// Like CreateEntityWithTransform plus an AnimatableComponent, added after the transform.
		/// </summary>
		public static Entity CreateAnimatableEntityWithTransform(string name)
		{
			Entity entity = new Entity(name);
			entity.AddComponent<TransformComponent>();
			entity.AddComponent<AnimatableComponent>();
			return entity;
		}

		/// <summary>
		/// Returns exactly what CreateEntityWithTransform returns for the same name.
		/// </summary>
		public static Entity CreateRootEntity(string name)
		{
			return CreateEntityWithTransform(name);
		}

		/// <summary>
		/// Returns the first root of a fresh Stickton 3 clone; ?. yields null only when
		/// RootEntities itself is null, and an empty root collection still throws on [0].
		/// </summary>
		public static Entity CreateStickton3Entity()
		{
			return LoadStickton3World().RootEntities?[0];
		}

		/// <summary>
		/// Same as CreateStickton3Entity, but from the Stickton 4 world.
		/// </summary>
		public static Entity CreateStickton4Entity()
		{
			return LoadStickton4World().RootEntities?[0];
		}

		/// <summary>
		/// Clones Newton and runs PrepareForFullPerformance. It then adds an ActorProfileComponent,
		/// links it into the NewtonComponent and only after that calls Init, so Init runs with the
		/// link already in place.
		/// </summary>
		public static Entity CreateEntityWithActorProfile()
		{
			World world = LoadNewtonWorld();
			Entity entity = world.RootEntities[0];
			var newtonComponent = entity.GetComponent<NewtonComponent>();
			newtonComponent.PrepareForFullPerformance();
			var actorProfileComponent = entity.AddComponent<ActorProfileComponent>();
			newtonComponent.actorProfileComponentReference.component = actorProfileComponent;
			actorProfileComponent.Init();
			return entity;
		}
		/// <summary>
		/// Takes the first root of a fresh Newton clone and prepares it for a left-hand glove only.
		/// </summary>
		public static Entity CreateNewtonEntityWithLeftHandOnly()
		{
			World world = LoadNewtonWorld();
			Entity entity = world.RootEntities[0];
			entity.GetComponent<NewtonComponent>().PrepareForLeftHandGlove();
			return entity;
		}
		
		/// <summary>
		/// Mirror of CreateNewtonEntityWithLeftHandOnly for the right hand.
		/// </summary>
		public static Entity CreateNewtonEntityWithRightHandOnly()
		{
			World world = LoadNewtonWorld();
			Entity entity = world.RootEntities[0];
			entity.GetComponent<NewtonComponent>().PrepareForRightHandGlove();
			return entity;
		}
		
		/// <summary>
		/// Returns the root of a fresh Newton clone after PrepareForSmartGloves; unlike
		/// CreateEntityWithActorProfile it adds no component itself.
		/// </summary>
		public static Entity CreateNewtonEntityWithHandsAndActorProfile()
		{
			World world = LoadNewtonWorld();
			Entity entity = world.RootEntities[0];
			entity.GetComponent<NewtonComponent>().PrepareForSmartGloves();
			return entity;
		}

		/// <summary>
		/// Makes a MessagePack copy of the hierarchy and keeps, on each entity of the copy, only
		/// transform, animation and humanoid components; all removal is done on the clone's
		/// entities.
		/// </summary>
		public static Entity CloneAndStripHierarchyForTakeMetaData(Entity entityHierarchy)
		{
			var resultClone = MessagePackWrapper.Clone(entityHierarchy);
			foreach (var entity in new AllEntitiesInHierarchyEnumerable(resultClone))
			{
				entity.OnDeserialize();
				// Removals are collected first and applied in the second loop, so
				// entity.components is not changed while the foreach walks it.
				var componentsToRemove = new List<EntityComponent>();
				foreach (var component in entity.components)
				{
					if (
						// Keep our references
						component is TransformComponent ||
						component is AnimatableComponent ||
						component is HumanoidComponent
					)
					{
						continue;
					}
					componentsToRemove.Add(component);
				}
				for (var i = 0; i < componentsToRemove.Count; i++)
				{
					entity.RemoveComponent(componentsToRemove[i]);
				}
			}
			return resultClone;
		}

		/// <summary>
		/// Loads a new world with newton in it.
		/// </summary>
		/// <param name="inReferencePose">Will be in reference pose after being loaded</param>
		/// <returns></returns>
		public static World LoadNewtonWorld(bool inReferencePose = false)
		{
			World world;
			// The lock makes the first load happen once even with concurrent callers; cloning then
			// happens outside the lock from the filled cache.
			lock (s_cacheObjectsLock)
			{
				if(s_cachedNewtonWorld == null)
				{
					var worldResource = EntitiesResources.NewtonResource.GetNewtonWorld();
					s_cachedNewtonWorld = WorldSerializer.LoadWorldResource(worldResource);
				}
			}

			// Unlike the Bruno, Syvotix, Stickton, Mannequin and Manny loaders, the new ids go to
			// the clone, not the cache, so the cached Newton world keeps the ids it was loaded
			// with.
			world = WorldSerializer.Clone(s_cachedNewtonWorld);
			world.ChangeAllIds();

			// RestoreToReferencePose is applied to the clone's root only; the cached world keeps
			// its loaded pose.
			if (inReferencePose)
			{
				var rootEntity = world.RootEntities[0];
				rootEntity.GetComponent<NewtonComponent>().humanoidComponent.RestoreToReferencePose();
			}
			return world;
		}

		/// <summary>
		/// Returns the cached world itself, not a clone; any change a caller makes to it appears in
		/// every later LoadNewtonWorld result, since those are cloned from this instance.
		/// </summary>
		internal static World GetCachedNewtonWorld()
		{
			if (s_cachedNewtonWorld == null)
			{
				var worldResource = EntitiesResources.NewtonResource.GetNewtonWorld();
				s_cachedNewtonWorld = WorldSerializer.LoadWorldResource(worldResource);
			}
			return s_cachedNewtonWorld;
		}

		/// <summary>
		/// Copy of the body mesh taken from the keyed Newton resource cache.
		/// </summary>
		public static MeshComponent GetNewtonMeshComponent()
		{
			return GetCachedResourceMeshComponent(EntitiesResources.NewtonResource.Newton.HumanMesh);
		}
		// This function handle all newton mesh parts
		public static T GetCachedResourceObject<T>(
				EntitiesResources.NewtonResource.Newton resource) where T : class, new()
		{
			// Bytes are fetched and deserialized only on a cache miss, inside the lock so that
			// concurrent first calls for one resource load it once. Null bytes throw before
			// anything is added, so the next call for that resource tries again.
			lock (s_cacheObjectsLock)
			{
				if (!s_cachedObjects.ContainsKey(resource))
				{
					var resourceBytes = EntitiesResources.NewtonResource.GetResourceBytesDirect(resource);
					if (resourceBytes == null)
					{
						throw new Exception("Resource was empty " + resource.ToString());
					}
					// The dictionary stores object, so a resource must always be requested with
					// the same T; a different T makes the cast below throw InvalidCastException.
					s_cachedObjects.Add(resource, WorldSerializer.LoadResource<T>(resourceBytes));
				}
			}
			// The cached instance serves only as the source: its MessagePack-keyed values are
			// copied into a new T, and the copy call's result is returned.
			var resultObject = new T();
			var component = ReflectionHelper.CopyMessagePackKeyValues(
				(T)s_cachedObjects[resource],
				resultObject
			);
			return component;
		}

		public static MeshComponent GetCachedResourceMeshComponent(
				EntitiesResources.NewtonResource.Newton meshresource)
		{
			return GetCachedResourceObject<MeshComponent>(meshresource);
		}
		public static World GetCachedResourceWorld(
				EntitiesResources.NewtonResource.Newton worldresource)
		{
			return GetCachedResourceObject<World>(worldresource);
		}
		/// <summary>
		/// Returns a copy of the head mesh; on the first call in the process, vertices of materials
		/// 0, 2 and 3 have their Z scaled by NEWTON_HEAD_MESH_TEETH_SCALE_Z, moving them toward Z =
		/// 0.
		/// </summary>
		public static MeshComponent GetNewtonHeadMeshComponent()
		{
			var meshComponent = GetCachedResourceMeshComponent(
				EntitiesResources.NewtonResource.Newton.HeadMesh);
			if (!s_newtonHeadMeshCacheEditedOnce)
			{
				// This is a hacky fix for the mouth fed version of unity vs our version of the engine
				var verts = meshComponent.vertices;
				// VerticesWithMaterials yields vertex indices into verts; each Vector3 is a
				// struct, so it is read out, scaled and written back into the array.
				var teethIndices = meshComponent.VerticesWithMaterials(new int[] { 0, 2, 3 });
				for (int i = 0; i < teethIndices.Length; i++)
				{
					var vert = verts[teethIndices[i]];
					vert.Z *= NEWTON_HEAD_MESH_TEETH_SCALE_Z;
					verts[teethIndices[i]] = vert;
				}
				// The edited array is assigned back so the returned mesh carries the scaled
				// vertices.
				meshComponent.vertices = verts;
				s_newtonHeadMeshCacheEditedOnce = true;
			}
			return meshComponent;
		}
		/// <summary>
		/// Loads the material array on the first call, then returns a new array of the same length
		/// filled by CopyMessagePackKeyValues from the cached one; an empty cached array yields an
		/// empty result.
		/// </summary>
		public static MaterialComponent[] GetNewtonMaterials()
		{
			if (s_cachedNewtonMaterials == null)
			{
				var newtonMaterials = EntitiesResources.NewtonResource.GetNewtonMaterials();
				s_cachedNewtonMaterials = WorldSerializer.LoadResource<MaterialComponent[]>(newtonMaterials);
			}
			MaterialComponent[] resultMaterials = new MaterialComponent[s_cachedNewtonMaterials.Length];
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedNewtonMaterials, resultMaterials);
		}
		public static MeshComponent GetNewtonLeftHandMeshComponent()
		{
			return GetCachedResourceMeshComponent(EntitiesResources.NewtonResource.Newton.HandMeshLeft);
		}
		public static MeshComponent GetNewtonRightHandMeshComponent()
		{
			return GetCachedResourceMeshComponent(EntitiesResources.NewtonResource.Newton.HandMeshRight);
		}
		public static MeshComponent GetNewtonHeadlessMeshComponent()
		{
			return GetCachedResourceMeshComponent(EntitiesResources.NewtonResource.Newton.HeadLessMesh);
		}
		public static MeshComponent GetNewtonFacelessMeshComponent()
		{
			return GetCachedResourceMeshComponent(EntitiesResources.NewtonResource.Newton.FaceLessMesh);
		}
		/// <summary>
		/// Callers always receive a WorldSerializer.Clone, while s_cachedBrunoWorld stays the
		/// source for later clones.
		/// </summary>
		public static World LoadBrunoWorld()
		{
			if (s_cachedBrunoWorld == null)
			{
				var worldResource = EntitiesResources.BrunoResource.GetWorld();
				s_cachedBrunoWorld = WorldSerializer.LoadWorldResource(worldResource);
			}
			else
			{
				// On later calls the cached world's ids are changed before it is cloned, so each
				// returned copy carries a fresh set of ids. The cache is changed too. The first
				// call clones without re-iding. The same pattern holds for Syvotix, Stickton and
				// Mannequin/Manny.
				s_cachedBrunoWorld.ChangeAllIds();
			}
			return WorldSerializer.Clone(s_cachedBrunoWorld);
		}
		/// <summary>
		/// Mesh getters of this shape fill their cache field once and pass a fresh MeshComponent as
		/// the copy target, so callers get new objects rather than the cache field.
		/// </summary>
		public static MeshComponent GetBrunoMeshComponent()
		{
			if (s_cachedBrunoMeshComponent == null)
			{
				var resourceBytes = EntitiesResources.BrunoResource.GetMeshEntity();
				s_cachedBrunoMeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedBrunoMeshComponent, resultMeshComponent);
		}
		/// <summary>
		/// Unlike the other mesh getters, every caller shares the one cached MeshComponent, so a
		/// change made through one result is seen by all later callers.
		/// </summary>
		public static MeshComponent GetCoilProMeshComponent()
		{
			if (s_cachedCoilProMeshComponent == null)
			{
				var resourceBytes = EntitiesResources.MiscResource.GetCoilProMesh();
				s_cachedCoilProMeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			// Does not work with copy, so we will return a ref directly
			return s_cachedCoilProMeshComponent;
		}
		/// <summary>
		/// Builds an animatable Coil Pro entity by adding a CoilProMeshComponent, two
		/// MaterialComponents, a box collider and a CoilProComponent, in that order.
		/// </summary>
		public static Entity CreateCoilPro()
		{
			Entity result = CreateAnimatableEntityWithTransform("Coil Pro");

			var meshComponent = result.AddComponent<CoilProMeshComponent>();
			// OnDeserialize is called on the mesh component right after it is added, before any
			// material exists on the entity.
			result.GetComponent<CoilProMeshComponent>().OnDeserialize();
			// Add both materials
			for (int i = 0; i < 2; i++)
			{
				// Material 0 is dark grey (diffuse 0.2, ambient 0.02) and material 1 white; both
				// get white specular, shininess 32 and specular factor 0.125.
				var material = result.AddComponent<MaterialComponent>();
				if (i == 1)
				{
					// Bad hack to fix material component not being correctly on the end of the array :(
					// 
					// Executed order of indexed material components for mesh is
					// determined by the indexing of a components in the Entity.components array
					// i=0 component will be VerticesWithMaterials[0]
					// i=1 component will be VerticesWithMaterials[1]
					// 
					material.diffuseColor = EntityTypes.Color.Color.white;
					material.ambientColor = EntityTypes.Color.Color.white;
				}
				else
				{
					material.diffuseColor = new EntityTypes.Color.Color(0.2f, 0.2f, 0.2f, 1);
					material.ambientColor = new EntityTypes.Color.Color(0.02f, 0.02f, 0.02f, 1);
				}
				material.specularColor = EntityTypes.Color.Color.white;
				material.shininess = 32;
				material.specularFactor = 0.125f;
			}
			var colliderComponent = result.AddComponent<Entities.Components.Physics.BoxColliderComponent>();
			var coilProComponent = result.AddComponent<CoilProComponent>();

			// The CoilProComponent centre sits at Y = 0.12309, slightly above the collider centre
			// at Y = 0.113.
			var pos = new System.Numerics.Vector3(0, 0.12309f, 0);
			coilProComponent.Center = pos;

			// With size Y 0.227 and centre Y 0.113 the box spans Y from 0.113 − 0.1135 = −0.0005
			// to 0.2265, and ±0.1055 in X and Z.
			colliderComponent.Size = new System.Numerics.Vector3(0.211f, 0.227f, 0.211f);
			colliderComponent.Center = new System.Numerics.Vector3(0, 0.113f, 0.0f);
			return result;
		}
		public static World LoadSyvotixWorld()
		{
			if (s_cachedSyvotixWorld == null)
			{
				var worldResource = EntitiesResources.SyvotixResource.GetWorld();
				s_cachedSyvotixWorld = WorldSerializer.LoadWorldResource(worldResource);
			}
			else
			{
				s_cachedSyvotixWorld.ChangeAllIds();
			}
			return WorldSerializer.Clone(s_cachedSyvotixWorld);
		}
		public static MeshComponent GetSyvotixMeshComponent()
		{
			if (s_cachedSyvotixMeshComponent == null)
			{
				var resourceBytes = EntitiesResources.SyvotixResource.GetMeshEntity();
				s_cachedSyvotixMeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSyvotixMeshComponent, resultMeshComponent);
		}
		public static World LoadStickton3World()
		{
			if (s_cachedStickton3World == null)
			{
				var worldResource = EntitiesResources.SticktonResource.GetStickton3World();
				s_cachedStickton3World = WorldSerializer.LoadWorldResource(worldResource);
			}
			else
			{
				s_cachedStickton3World.ChangeAllIds();
			}
			return WorldSerializer.Clone(s_cachedStickton3World);
		}
		public static World LoadStickton4World()
		{
			if (s_cachedStickton4World == null)
			{
				var worldResource = EntitiesResources.SticktonResource.GetStickton4World();
				s_cachedStickton4World = WorldSerializer.LoadWorldResource(worldResource);
			}
			else
			{
				s_cachedStickton4World.ChangeAllIds();
			}
			return WorldSerializer.Clone(s_cachedStickton4World);
		}
		public static World LoadMannequinWorld()
		{
			if (s_cachedMannequinWorld == null)
			{
				var worldResource = EntitiesResources.MannequinResource.GetWorld();
				s_cachedMannequinWorld = WorldSerializer.LoadWorldResource(worldResource);
			}
			else
			{
				s_cachedMannequinWorld.ChangeAllIds();
			}
			return WorldSerializer.Clone(s_cachedMannequinWorld);
		}
		/// <summary>
		/// Pose loaders deserialize once with WorldSerializer.externalSerializer and then return
		/// the cached HumanBodyPose itself, so every caller shares one instance and a change
		/// through one result alters the pose for all.
		/// </summary>
		public static HumanBodyPose LoadMannequinAPose()
		{
			if (s_cachedMannequinAPose == null)
			{
				var resourceBytes = EntitiesResources.MannequinResource.GetAPoseData();
				s_cachedMannequinAPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(resourceBytes);
			}
			return s_cachedMannequinAPose;
		}
		public static HumanBodyPose LoadMannequinTPose()
		{
			if (s_cachedMannequinTPose == null)
			{
				var resourceBytes = EntitiesResources.MannequinResource.GetTPoseData();
				s_cachedMannequinTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(resourceBytes);
			}
			return s_cachedMannequinTPose;
		}
		public static World LoadMannyWorld()
		{
			if (s_cachedMannyWorld == null)
			{
				var worldResource = EntitiesResources.MannyResource.GetWorld();
				s_cachedMannyWorld = WorldSerializer.LoadWorldResource(worldResource);
			}
			else
			{
				s_cachedMannyWorld.ChangeAllIds();
			}
			return WorldSerializer.Clone(s_cachedMannyWorld);
		}
		public static HumanBodyPose LoadMannyAPose()
		{
			if (s_cachedMannyAPose == null)
			{
				var resourceBytes = EntitiesResources.MannyResource.GetAPoseData();
				s_cachedMannyAPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(resourceBytes);
			}
			return s_cachedMannyAPose;
		}
		public static HumanBodyPose LoadMannyTPose()
		{
			if (s_cachedMannyTPose == null)
			{
				var resourceBytes = EntitiesResources.MannyResource.GetTPoseData();
				s_cachedMannyTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(resourceBytes);
			}
			return s_cachedMannyTPose;
		}
		public static HumanBodyPose LoadMetahumanAPose()
		{
			if (s_cachedMetahumanAPose == null)
			{
				var resourceBytes = EntitiesResources.MetahumanResource.GetAPoseData();
				s_cachedMetahumanAPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(resourceBytes);
			}
			return s_cachedMetahumanAPose;
		}
		public static HumanBodyPose LoadMetahumanTPose()
		{
			if (s_cachedMetahumanTPose == null)
			{
				var resourceBytes = EntitiesResources.MetahumanResource.GetTPoseData();
				s_cachedMetahumanTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(resourceBytes);
			}
			return s_cachedMetahumanTPose;
		}
		/// <summary>
		/// Relax and biped T-poses come from the Stickton resources and follow the same
		/// shared-instance rule as the other poses.
		/// </summary>
		public static HumanBodyPose LoadRelaxTPose()
		{
			if (s_cachedRelaxTPose == null)
			{
				var resourceBytes = EntitiesResources.SticktonResource.GetRelaxTPoseData();
				s_cachedRelaxTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(resourceBytes);
			}
			return s_cachedRelaxTPose;
		}
		public static HumanBodyPose LoadBipedTPose()
		{
			if (s_cachedBipedTPose == null)
			{
				var resourceBytes = EntitiesResources.SticktonResource.GetBipedTPoseData();
				s_cachedBipedTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(resourceBytes);
			}
			return s_cachedBipedTPose;
		}

		/// <summary>
		/// Returns the Mannequin cache itself, the same instance LoadMannequinWorld re-ids on its
		/// later calls, so ids read from it can change after such a call.
		/// </summary>
		internal static World GetCachedMannequinWorld()
		{
			if (s_cachedMannequinWorld == null)
			{
				var worldResource = EntitiesResources.MannequinResource.GetWorld();
				s_cachedMannequinWorld = WorldSerializer.LoadWorldResource(worldResource);
			}
			return s_cachedMannequinWorld;
		}

		/// <summary>
		/// Body, head and head-face meshes each have their own cache field and each call returns a
		/// new copy.
		/// </summary>
		public static MeshComponent GetMannequinBodyMeshComponent()
		{
			if (s_cachedMannequinBodyMeshComponent == null)
			{
				var resourceBytes = EntitiesResources.MannequinResource.GetBodyMeshEntity();
				s_cachedMannequinBodyMeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannequinBodyMeshComponent, resultMeshComponent);
		}
		public static MeshComponent GetMannequinHeadMeshComponent()
		{
			if (s_cachedMannequinHeadMeshComponent == null)
			{
				var resourceBytes = EntitiesResources.MannequinResource.GetHeadMeshEntity();
				s_cachedMannequinHeadMeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannequinHeadMeshComponent, resultMeshComponent);
		}
		public static MeshComponent GetMannequinHeadFaceMeshComponent()
		{
			if (s_cachedMannequinHeadFaceMeshComponent == null)
			{
				var resourceBytes = EntitiesResources.MannequinResource.GetHeadFaceMeshEntity();
				s_cachedMannequinHeadFaceMeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannequinHeadFaceMeshComponent, resultMeshComponent);
		}

		/// <summary>
		/// Returns the Manny cache itself, the instance LoadMannyWorld re-ids on its later calls.
		/// </summary>
		internal static World GetCachedMannyWorld()
		{
			if (s_cachedMannyWorld == null)
			{
				var worldResource = EntitiesResources.MannyResource.GetWorld();
				s_cachedMannyWorld = WorldSerializer.LoadWorldResource(worldResource);
			}
			return s_cachedMannyWorld;
		}

		public static MeshComponent GetMannyBodyMeshComponent()
		{
			if (s_cachedMannyBodyMeshComponent == null)
			{
				var resourceBytes = EntitiesResources.MannyResource.GetBodyMeshEntity();
				s_cachedMannyBodyMeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannyBodyMeshComponent, resultMeshComponent);
		}
		public static MeshComponent GetMannyHeadMeshComponent()
		{
			if (s_cachedMannyHeadMeshComponent == null)
			{
				var resourceBytes = EntitiesResources.MannyResource.GetHeadMeshEntity();
				s_cachedMannyHeadMeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannyHeadMeshComponent, resultMeshComponent);
		}
		public static MeshComponent GetMannyHeadFaceMeshComponent()
		{
			if (s_cachedMannyHeadFaceMeshComponent == null)
			{
				var resourceBytes = EntitiesResources.MannyResource.GetHeadFaceMeshEntity();
				s_cachedMannyHeadFaceMeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannyHeadFaceMeshComponent, resultMeshComponent);
		}

		/// <summary>
		/// Returns the Stickton 3 cache itself, shared with LoadStickton3World and re-ided by its
		/// later calls.
		/// </summary>
		internal static World GetCachedStickton3World()
		{
			if (s_cachedStickton3World == null)
			{
				var worldResource = EntitiesResources.SticktonResource.GetStickton3World();
				s_cachedStickton3World = WorldSerializer.LoadWorldResource(worldResource);
			}
			return s_cachedStickton3World;
		}

		/// <summary>
		/// Returns the Stickton 4 cache itself, shared with LoadStickton4World and re-ided by its
		/// later calls.
		/// </summary>
		internal static World GetCachedStickton4World()
		{
			if (s_cachedStickton4World == null)
			{
				var worldResource = EntitiesResources.SticktonResource.GetStickton4World();
				s_cachedStickton4World = WorldSerializer.LoadWorldResource(worldResource);
			}
			return s_cachedStickton4World;
		}

		/// <summary>
		/// Stickton 3 and 4 body, head and head-face meshes each have their own cache field; asking
		/// for a 3 variant never fills a 4 cache.
		/// </summary>
		public static MeshComponent GetSticktonBody3MeshComponent()
		{
			if (s_cachedSticktonBody3MeshComponent == null)
			{
				var resourceBytes = EntitiesResources.SticktonResource.GetSticktonBody3MeshEntity();
				s_cachedSticktonBody3MeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonBody3MeshComponent, resultMeshComponent);
		}
		public static MeshComponent GetSticktonBody4MeshComponent()
		{
			if (s_cachedSticktonBody4MeshComponent == null)
			{
				var resourceBytes = EntitiesResources.SticktonResource.GetSticktonBody4MeshEntity();
				s_cachedSticktonBody4MeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonBody4MeshComponent, resultMeshComponent);
		}
		public static MeshComponent GetSticktonHead3MeshComponent()
		{
			if (s_cachedSticktonHead3MeshComponent == null)
			{
				var resourceBytes = EntitiesResources.SticktonResource.GetSticktonHead3MeshEntity();
				s_cachedSticktonHead3MeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonHead3MeshComponent, resultMeshComponent);
		}
		public static MeshComponent GetSticktonHead4MeshComponent()
		{
			if (s_cachedSticktonHead4MeshComponent == null)
			{
				var resourceBytes = EntitiesResources.SticktonResource.GetSticktonHead4MeshEntity();
				s_cachedSticktonHead4MeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonHead4MeshComponent, resultMeshComponent);
		}
		public static MeshComponent GetSticktonHeadFace3MeshComponent()
		{
			if (s_cachedSticktonHeadFace3MeshComponent == null)
			{
				var resourceBytes = EntitiesResources.SticktonResource.GetSticktonHeadFace3MeshEntity();
				s_cachedSticktonHeadFace3MeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonHeadFace3MeshComponent, resultMeshComponent);
		}
		public static MeshComponent GetSticktonHeadFace4MeshComponent()
		{
			if (s_cachedSticktonHeadFace4MeshComponent == null)
			{
				var resourceBytes = EntitiesResources.SticktonResource.GetSticktonHeadFace4MeshEntity();
				s_cachedSticktonHeadFace4MeshComponent = WorldSerializer.LoadResource<MeshComponent>(resourceBytes);
			}
			MeshComponent resultMeshComponent = new MeshComponent();
			return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonHeadFace4MeshComponent, resultMeshComponent);
		}
		// Creates the mesh data for a unit cube.
		public static void AddCubeMeshToEntity(Entity entity)
		{
			// Reuses an existing MeshComponent if the entity has one, so whatever vertices,
			// triangles, uv and normals it held are replaced below.
			MeshComponent meshComponent = entity.GetComponent<MeshComponent>();
			if (meshComponent == null)
			{
				meshComponent = entity.AddComponent<MeshComponent>();
			}
			// Vertices lie at ±0.1 on each axis, so the cube is 0.2 wide and centred on the
			// origin. Its 24 vertices give four per face so each face can carry its own normal and
			// uv; corners shared between faces are repeated.
			meshComponent.vertices = new System.Numerics.Vector3[]
			{
				new System.Numerics.Vector3(0.1f, -0.1f, 0.1f),
				new System.Numerics.Vector3(-0.1f, -0.1f, 0.1f),
				new System.Numerics.Vector3(0.1f, 0.1f, 0.1f),
				new System.Numerics.Vector3(-0.1f, 0.1f, 0.1f),
				new System.Numerics.Vector3(0.1f, 0.1f, -0.1f),
				new System.Numerics.Vector3(-0.1f, 0.1f, -0.1f),
				new System.Numerics.Vector3(0.1f, -0.1f, -0.1f),
				new System.Numerics.Vector3(-0.1f, -0.1f, -0.1f),
				new System.Numerics.Vector3(0.1f, 0.1f, 0.1f),
				new System.Numerics.Vector3(-0.1f, 0.1f, 0.1f),
				new System.Numerics.Vector3(0.1f, 0.1f, -0.1f),
				new System.Numerics.Vector3(-0.1f, 0.1f, -0.1f),
				new System.Numerics.Vector3(0.1f, -0.1f, -0.1f),
				new System.Numerics.Vector3(0.1f, -0.1f, 0.1f),
				new System.Numerics.Vector3(-0.1f, -0.1f, 0.1f),
				new System.Numerics.Vector3(-0.1f, -0.1f, -0.1f),
				new System.Numerics.Vector3(-0.1f, -0.1f, 0.1f),
				new System.Numerics.Vector3(-0.1f, 0.1f, 0.1f),
				new System.Numerics.Vector3(-0.1f, 0.1f, -0.1f),
				new System.Numerics.Vector3(-0.1f, -0.1f, -0.1f),
				new System.Numerics.Vector3(0.1f, -0.1f, -0.1f),
				new System.Numerics.Vector3(0.1f, 0.1f, -0.1f),
				new System.Numerics.Vector3(0.1f, 0.1f, 0.1f),
				new System.Numerics.Vector3(0.1f, -0.1f, 0.1f)
			};
			// 36 indices make 12 triangles, two per face; for example 0, 2, 3 joins (0.1, −0.1,
			// 0.1), (0.1, 0.1, 0.1) and (−0.1, 0.1, 0.1) on the Z = +0.1 face.
			meshComponent.triangles = new int[]
			{
				0,
				2,
				3,
				0,
				3,
				1,
				8,
				4,
				5,
				8,
				5,
				9,
				10,
				6,
				7,
				10,
				7,
				11,
				12,
				13,
				14,
				12,
				14,
				15,
				16,
				17,
				18,
				16,
				18,
				19,
				20,
				21,
				22,
				20,
				22,
				23
			};
			// One uv per vertex, matched to the vertices array by index, so both arrays stay 24
			// long together.
			meshComponent.uv = new System.Numerics.Vector2[]
			{
				new System.Numerics.Vector2(0f, 0f),
				new System.Numerics.Vector2(1f, 0f),
				new System.Numerics.Vector2(0f, 1f),
				new System.Numerics.Vector2(1f, 1f),
				new System.Numerics.Vector2(0f, 1f),
				new System.Numerics.Vector2(1f, 1f),
				new System.Numerics.Vector2(0f, 1f),
				new System.Numerics.Vector2(1f, 1f),
				new System.Numerics.Vector2(0f, 0f),
				new System.Numerics.Vector2(1f, 0f),
				new System.Numerics.Vector2(0f, 0f),
				new System.Numerics.Vector2(1f, 0f),
				new System.Numerics.Vector2(0f, 0f),
				new System.Numerics.Vector2(0f, 1f),
				new System.Numerics.Vector2(1f, 1f),
				new System.Numerics.Vector2(1f, 0f),
				new System.Numerics.Vector2(0f, 0f),
				new System.Numerics.Vector2(0f, 1f),
				new System.Numerics.Vector2(1f, 1f),
				new System.Numerics.Vector2(1f, 0f),
				new System.Numerics.Vector2(0f, 0f),
				new System.Numerics.Vector2(0f, 1f),
				new System.Numerics.Vector2(1f, 1f),
				new System.Numerics.Vector2(1f, 0f)
			};
			// Each normal matches its vertex's face: vertices 0 to 3 at Z = +0.1 get (0, 0, 1),
			// and 20 to 23 at X = +0.1 get (1, 0, 0).
			meshComponent.normals = new System.Numerics.Vector3[]
			{
				new System.Numerics.Vector3(0f, 0f, 1f),
				new System.Numerics.Vector3(0f, 0f, 1f),
				new System.Numerics.Vector3(0f, 0f, 1f),
				new System.Numerics.Vector3(0f, 0f, 1f),
				new System.Numerics.Vector3(0f, 1f, 0f),
				new System.Numerics.Vector3(0f, 1f, 0f),
				new System.Numerics.Vector3(0f, 0f, -1f),
				new System.Numerics.Vector3(0f, 0f, -1f),
				new System.Numerics.Vector3(0f, 1f, 0f),
				new System.Numerics.Vector3(0f, 1f, 0f),
				new System.Numerics.Vector3(0f, 0f, -1f),
				new System.Numerics.Vector3(0f, 0f, -1f),
				new System.Numerics.Vector3(0f, -1f, 0f),
				new System.Numerics.Vector3(0f, -1f, 0f),
				new System.Numerics.Vector3(0f, -1f, 0f),
				new System.Numerics.Vector3(0f, -1f, 0f),
				new System.Numerics.Vector3(-1f, 0f, 0f),
				new System.Numerics.Vector3(-1f, 0f, 0f),
				new System.Numerics.Vector3(-1f, 0f, 0f),
				new System.Numerics.Vector3(-1f, 0f, 0f),
				new System.Numerics.Vector3(1f, 0f, 0f),
				new System.Numerics.Vector3(1f, 0f, 0f),
				new System.Numerics.Vector3(1f, 0f, 0f),
				new System.Numerics.Vector3(1f, 0f, 0f)
			};
		}

		/// <summary>
		/// Newton world cache: LoadNewtonWorld fills it under s_cacheObjectsLock and
		/// GetCachedNewtonWorld fills it without the lock; LoadNewtonWorld only ever clones it.
		/// </summary>
		private static World s_cachedNewtonWorld = null;
		/// <summary>
		/// World caches for the other characters, read by a Load method that returns clones and,
		/// where one exists, by a GetCached method that returns the instance itself.
		/// </summary>
		private static World s_cachedBrunoWorld = null;
		private static World s_cachedSyvotixWorld = null;
		private static World s_cachedStickton3World = null;
		private static World s_cachedStickton4World = null;
		private static World s_cachedMannequinWorld = null;
		/// <summary>
		/// Pose caches, returned as they are by their Load methods.
		/// </summary>
		private static HumanBodyPose s_cachedMannequinAPose = null;
		private static HumanBodyPose s_cachedMannequinTPose = null;
		private static World s_cachedMannyWorld = null;
		private static HumanBodyPose s_cachedMannyAPose = null;
		private static HumanBodyPose s_cachedMannyTPose = null;
		private static HumanBodyPose s_cachedRelaxTPose = null;
		private static HumanBodyPose s_cachedBipedTPose = null;
		private static HumanBodyPose s_cachedMetahumanAPose = null;
		private static HumanBodyPose s_cachedMetahumanTPose = null;
		/// <summary>
		/// Mesh caches, used only as copy sources by their getters.
		/// </summary>
		private static MeshComponent s_cachedBrunoMeshComponent = null;
		private static MeshComponent s_cachedSyvotixMeshComponent = null;
		private static MeshComponent s_cachedSticktonBody3MeshComponent = null;
		private static MeshComponent s_cachedSticktonBody4MeshComponent = null;
		private static MeshComponent s_cachedSticktonHead3MeshComponent = null;
		private static MeshComponent s_cachedSticktonHead4MeshComponent = null;
		private static MeshComponent s_cachedSticktonHeadFace3MeshComponent = null;
		private static MeshComponent s_cachedSticktonHeadFace4MeshComponent = null;
		private static MeshComponent s_cachedMannequinBodyMeshComponent = null;
		private static MeshComponent s_cachedMannequinHeadFaceMeshComponent = null;
		private static MeshComponent s_cachedMannequinHeadMeshComponent = null;
		private static MeshComponent s_cachedMannyBodyMeshComponent = null;
		private static MeshComponent s_cachedMannyHeadFaceMeshComponent = null;
		private static MeshComponent s_cachedMannyHeadMeshComponent = null;
		/// <summary>
		/// Newton material array cache, copied into a new array on each GetNewtonMaterials call.
		/// </summary>
		private static MaterialComponent[] s_cachedNewtonMaterials = null;
		/// <summary>
		/// Guards s_cachedObjects and the Newton world load in LoadNewtonWorld; no other cache
		/// field is read or written under it.
		/// </summary>
		private static object s_cacheObjectsLock = new object();
		/// <summary>
		/// Keyed cache for Newton resources; values are stored as object and cast back to the T
		/// given to GetCachedResourceObject, and entries are only ever added, never removed.
		/// </summary>
		private static readonly Dictionary<EntitiesResources.NewtonResource.Newton, object> s_cachedObjects = new Dictionary<EntitiesResources.NewtonResource.Newton, object>();
		/// <summary>
		/// Coil Pro mesh, the one mesh cache that is handed to callers by reference.
		/// </summary>
		private static MeshComponent s_cachedCoilProMeshComponent = null;
	}
}
