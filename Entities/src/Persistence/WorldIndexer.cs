/*
 * Keeps guid-keyed lookup tables for the entities and components of one world, fills them by
 * walking every entity at construction, and keeps them current by subscribing to the add and
 * remove events of the root entity list and of each indexed entity's children and components.
 * Component indexing reads each component's members of the types in componentMemberTypesToCache
 * and keeps the IComponentReferenceIDHandler values both in a shared per-type list and in a
 * per-component list, so removal can take out exactly what was added. Separate tables record which
 * EntityReference objects point at each entity guid and which IComponentReference objects point at
 * each component guid. Internal methods move these entries when ids are swapped, and Cleanup
 * empties every table and drops the world.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Enumerators;
using Entities.Helper;
using Entities.Persistence.IWorld;
using Serilog;

namespace Entities.Persistence
{
    public class WorldIndexer
    {
        /// <summary>
        /// Compared against entity.world so that IndexEntityHierarchy ignores entities that belong
        /// to another world.
        /// </summary>
        private WorldBase world;
        private readonly ILogger _logger;

        private Dictionary<Guid, Entity> entityDictionary = new();
        private Dictionary<Guid, EntityComponent> componentDictionary = new();
        /// <summary>
        /// Entries are created by IndexNewEntity and are not removed by DeIndexEntity, so a
        /// de-indexed entity's guid still maps to its list.
        /// </summary>
        private Dictionary<Guid, List<EntityReference>> guidToEntityReference = new();
        private Dictionary<Guid, List<IComponentReference>> componentGuidToEntityComponentReference = new();
        /// <summary>
        /// One list per member type, shared by all indexed components; the constructor seeds a list
        /// for every cached type so the IComponentReferenceIDHandlers getter finds its key.
        /// </summary>
        private Dictionary<Type, List<IComponentReferenceIDHandler>> cachedComponentMemberTypesDictionary = new();
        /// <summary>
        /// Holds the handlers each component contributed, so DeIndexComponent can strip exactly
        /// those from the shared lists.
        /// </summary>
        private Dictionary<EntityComponent, List<IComponentReferenceIDHandler>> componentHandlers = new();

        public int EntityCount => entityDictionary.Count;
        public int ComponentCount => componentDictionary.Count;

        /// <summary>
        /// These are live views of the dictionaries; if an indexing event changes a dictionary
        /// during enumeration, the enumerator throws InvalidOperationException.
        /// </summary>
        public IEnumerable<EntityComponent> Components => componentDictionary.Values;
        public IEnumerable<Entity> Entities => entityDictionary.Values;

        internal IEnumerable<IComponentReferenceIDHandler> IComponentReferenceIDHandlers
            => cachedComponentMemberTypesDictionary[typeof(IComponentReferenceIDHandler)];

        //Cache these types when indexing, otherwise we run reflection when discovering components
        //then later, we run reflection again during recording and it is super slow
        private static List<Type> componentMemberTypesToCache = new()
        {
            typeof(IComponentReferenceIDHandler)
        };


        public WorldIndexer(WorldBase world)
        {
            this.world = world;
            _logger = Logger.GetLogger<WorldIndexer>();
            
            // Seeding happens before indexing, so the first component found already has a list to
            // add its handlers to.
            foreach (var componentType in componentMemberTypesToCache)
                cachedComponentMemberTypesDictionary.Add(componentType, new());
            
            // Existing entities are indexed first; the subscriptions below then route root
            // entities added later through OnIndexNewEntity.
            IndexAllEntitiesInWorld(world);

            world.RootEntities.onItemAdded += OnIndexNewEntity;
            world.RootEntities.onItemRemoved += OnDeIndexEntity;
        }

        #region --- INDEXING METHODS ---

        /*
         * Index all elements in hierarchy. Even the rootEntity itself.
         */
        public void IndexEntityHierarchy(Entity entity)
        {
            // An entity from another world is ignored without any logging.
            if (entity.world != world) return;
            
            using var enumerator = new AllEntitiesInHierarchyEnumerable(entity).GetEnumerator();
            while (enumerator.MoveNext())
            {
                var hierarchyEntity = enumerator.Current;
                IndexNewEntity(hierarchyEntity);
            }
        }

        public Entity GetEntity(Guid guid)
        {
            // An empty guid is logged as an error, while an unknown guid just returns null without
            // logging.
            if (guid == Guid.Empty)
            {
                _logger.Error("WorldIndexer, where GetEntity was called with passing a null guid");
                return null;
            }
            if (entityDictionary.TryGetValue(guid, out Entity entity))
            {
                return entity;
            }

            return null;
        }

        public EntityComponent GetComponent(Guid guid)
        {
            // Unlike GetEntity, there is no empty-guid check: an unknown or empty guid simply
            // returns null.
            if (componentDictionary.TryGetValue(guid, out EntityComponent entityComponent))
            {
                return entityComponent;
            }

            return null;
        }

        public List<EntityReference> GetReferenceComponents(Guid guid)
        {
            // Returns the stored list itself, so callers see later additions and removals; it is
            // null only for a guid that was never indexed.
            if (guidToEntityReference.TryGetValue(guid, out List<EntityReference> entityReferenceList))
            {
                return entityReferenceList;
            }

            return null;
        }

        public List<IComponentReference> GetEntityComponentReferences(Guid guid)
        {
            // The result can be null either when no reference was ever indexed for the guid or
            // after UpdateComponentId moved a missing list.
            if (componentGuidToEntityComponentReference.TryGetValue(guid, out var componentReferences))
            {
                return componentReferences;
            }

            return null;
        }

        #endregion

        #region --- INTERNAL METHODS ---
        //We allow swapping io and collection id's at runtime for IO's

        internal void UpdateEntityId(Entity entity, Guid newId)
        {
            // The old key is read from entity.guid, so this must run before the entity's guid is
            // changed; Add throws if newId is already indexed.
            Guid previousGuid = entity.guid;
            entityDictionary.Remove(previousGuid);
            entityDictionary.Add(newId, entity);
        }

        internal void UpdateComponentId(EntityComponent component, Guid newId)
        {
            Guid previousGuid = component.guid;
            componentDictionary.Remove(previousGuid);
            componentDictionary.Add(newId, component);

            // If the component had no references, null is stored under newId;
            // IndexEntityComponentReference replaces such a null with a fresh list.
            var componentReferences = GetEntityComponentReferences(previousGuid);
            componentGuidToEntityComponentReference.Remove(previousGuid);
            componentGuidToEntityComponentReference.Add(newId, componentReferences);
        }

        #endregion

        #region --- PRIVATE METHODS ---

        /// <summary>
        /// The parameter shadows the field but is the same world passed by the constructor.
        /// </summary>
        private void IndexAllEntitiesInWorld(IWorldOfEntities world)
        {
            using var enumerator = new AllEntitiesInWorldEnumerable(world).GetEnumerator();

            while (enumerator.MoveNext())
            {
                var entity = enumerator.Current;
                IndexNewEntity(entity);
            }
        }

        /// <summary>
        /// Same walk as IndexEntityHierarchy but without the world check; it is reached only
        /// through the child and root add events.
        /// </summary>
        private void IndexNewEntityRecursively(Entity entity)
        {
            using var enumerator = new AllEntitiesInHierarchyEnumerable(entity).GetEnumerator();

            while (enumerator.MoveNext())
            {
                var hierarchyEntity = enumerator.Current;
                IndexNewEntity(hierarchyEntity);
            }
        }

        private void IndexNewEntity(Entity entityToIndex)
        {
            // The indexer assignment overwrites an existing entry instead of throwing on a
            // duplicate guid.
            entityDictionary[entityToIndex.guid] = entityToIndex;

            //guidToEntityReference for now only has has a reference guid
            if (!guidToEntityReference.ContainsKey(entityToIndex.guid))
                guidToEntityReference.Add(entityToIndex.guid, new List<EntityReference>());

            // Components already in componentDictionary are skipped inside IndexNewComponent, so
            // re-indexing does not run reflection twice.
            foreach (var component in entityToIndex.components)
                IndexNewComponent(component);

            entityToIndex.children.onItemAdded += OnIndexNewEntity;
            entityToIndex.children.onItemRemoved += OnDeIndexEntity;
            entityToIndex.components.onItemAdded += OnIndexNewComponent;
            entityToIndex.components.onItemRemoved += OnDeIndexComponent;
        }

        /// <summary>
        /// Removes every entity in the subtree and its components and unsubscribes the handlers
        /// added by IndexNewEntity; reference lists in guidToEntityReference are left in place.
        /// </summary>
        internal void DeIndexEntity(Entity rootEntity)
        {
            using var enumerator = new AllEntitiesInHierarchyEnumerable(rootEntity).GetEnumerator();

            while (enumerator.MoveNext())
            {
                var entity = enumerator.Current;
                entityDictionary.Remove(entity.guid);

                foreach (var component in entity.components)
                    DeIndexComponent(component);


                entity.children.onItemAdded -= OnIndexNewEntity;
                entity.children.onItemRemoved -= OnDeIndexEntity;
                entity.components.onItemAdded -= OnIndexNewComponent;
                entity.components.onItemRemoved -= OnDeIndexComponent;
            }
        }

        private void IndexNewComponent(EntityComponent component)
        {
            // The guid check makes indexing idempotent per component, so its handlers are
            // collected only once.
            if (componentDictionary.ContainsKey(component.guid)) return;

            componentDictionary.Add(component.guid, component);

            // The runtime type is used, so members declared on derived component classes are
            // included.
            Type type = component.GetType();

            foreach (var componntMemberType in componentMemberTypesToCache)
            {
                // Recreates a missing list, for example after Cleanup cleared the dictionary.
                if (!cachedComponentMemberTypesDictionary.ContainsKey(componntMemberType))
                {
                    cachedComponentMemberTypesDictionary[componntMemberType] = new();
                }
                
                IEnumerable<MemberInfo> members = ReflectionHelper.GetAllMembersOfType(type, componntMemberType);
                foreach (var member in members)
                {
                    if (!cachedComponentMemberTypesDictionary.ContainsKey(componntMemberType))
                    {
                        cachedComponentMemberTypesDictionary.Add(componntMemberType, new());
                    }

                    // Handlers are added here and removed again by DeIndexComponent. A member value
                    // that is not an IComponentReferenceIDHandler is skipped.
                    var handler = ReflectionHelper.GetValue(member, component) as IComponentReferenceIDHandler;
                    if (handler == null) continue;
                    cachedComponentMemberTypesDictionary[componntMemberType].Add(handler);
                    if (!componentHandlers.TryGetValue(component, out var handlers))
                        componentHandlers[component] = handlers = new List<IComponentReferenceIDHandler>();
                    handlers.Add(handler);
                }
            }
        }
        
        /// <summary>
        /// Each contributed handler is removed from every per-type list, not only from the list of
        /// the type it was found under.
        /// </summary>
        internal void DeIndexComponent(EntityComponent component)
        {
            componentDictionary.Remove(component.guid);
            if (componentHandlers.TryGetValue(component, out var handlers))
            {
                componentHandlers.Remove(component);
                foreach (var handler in handlers)
                    foreach (var handlerList in cachedComponentMemberTypesDictionary.Values)
                        handlerList.Remove(handler);
            }
        }

        internal void IndexEntityReference(EntityReferenceContainer container)
        {
            // The reference is first removed from the list of the entity it currently points at,
            // so it sits in at most one entity's list; the indexer below throws
            // KeyNotFoundException if container.entityGuid was never indexed.
            DeRegisterEntityFromReference(container.reference);
            guidToEntityReference[container.entityGuid].Add(container.reference);
        }

        internal void IndexEntityComponentReference(Guid componentId, IComponentReference reference)
        {
            // Creates the list on the first reference and also replaces a null list left behind by
            // UpdateComponentId.
            if (componentGuidToEntityComponentReference.ContainsKey(componentId))
            {
                if (componentGuidToEntityComponentReference[componentId] == null)
                    componentGuidToEntityComponentReference[componentId] = new List<IComponentReference>();
                componentGuidToEntityComponentReference[componentId].Add(reference);
            }
            else componentGuidToEntityComponentReference.Add(componentId, new List<IComponentReference>() { reference });
        }

        internal void DeIndexEntityReference(EntityReferenceContainer container)
        {
            guidToEntityReference[container.entityGuid].Remove(container.reference);
        }

        internal void DeIndexEntityComponentReference(Guid componentId, IComponentReference reference)
        {
            // An unknown componentId is ignored.
            if (componentGuidToEntityComponentReference.ContainsKey(componentId))
                componentGuidToEntityComponentReference[componentId].Remove(reference);
        }

        internal void UpdateEntityReferenceIds(Guid oldGui, Guid newGuid)
        {
            // Throws KeyNotFoundException if oldGui has no entry; after the list moves to newGuid,
            // each reference gets Internal_UpdateId.
            List<EntityReference> entityContainers = guidToEntityReference[oldGui];
            guidToEntityReference.Remove(oldGui);
            guidToEntityReference.Add(newGuid, entityContainers);

            foreach (var entityReference in entityContainers)
                entityReference.Internal_UpdateId();
        }

        private void DeRegisterEntityFromReference(EntityReference reference)
        {
            // A null reference or one not linked to an entity leaves the index unchanged.
            Entity currentLinkedEntity = reference?.entity;
            if (currentLinkedEntity == null) return;

            DeIndexEntityReference(new EntityReferenceContainer(currentLinkedEntity.guid, reference));
        }

        private void OnIndexNewEntity(object sender, Entity e)
        {
            // An entity added as a child or root brings its whole subtree with it, so the full
            // hierarchy is indexed.
            IndexNewEntityRecursively(e);
        }

        private void OnDeIndexEntity(object sender, Entity e)
        {
            DeIndexEntity(e);
        }

        private void OnIndexNewComponent(object sender, EntityComponent component)
        {
            IndexNewComponent(component);
        }

        private void OnDeIndexComponent(object sender, EntityComponent component)
        {
            DeIndexComponent(component);
        }

        #endregion
        
        #region --- NUKE CODE ---
        /// <summary>
        /// After this, world is null and every table is empty, including the seeded handler lists.
        /// </summary>
        public void Cleanup()
        {
            entityDictionary.Clear();
            componentDictionary.Clear();
            guidToEntityReference.Clear();
            componentGuidToEntityComponentReference.Clear();
            cachedComponentMemberTypesDictionary.Clear();
            componentHandlers.Clear();
            
            world = null;
        }
        #endregion
    }
}
