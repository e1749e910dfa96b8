using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Abstractions.Helper;
using Entities.Components.Reference;
using Entities.Persistence.IWorld;
using MessagePack;
using Serilog;

namespace Entities.Components
{
    /// <summary>
    /// This class is saved to files;
    /// To add new components to this class define a new variable with a unique
    /// MessagePack key attribute. Keys have to be unique from all other members in
    /// this class and from all easy components.
    /// </summary>
    [Obsolete("This concept should be replaced. See https://tracker.example/browse/RS2-5394 for more details.")]
    [MessagePackObject(keyAsPropertyName: false)]
    public class MappingReference : IComponentReferenceIDHandler, IEnumerable<EntityComponent>
    {
        /// <summary>
        /// Only the ids are saved; the components themselves are looked up again from the world
        /// after loading.
        /// </summary>
        [Key("referenceList")]
        private List<Guid> referenceList = new List<Guid>();

        /// 
        /// we should never serialize the componentMap since we would implicitly need to transfer the componentMap for each item
        /// within the mapping reference.
        /// 
        /// Componentmap should be pulled from the provided world when deserializing.
        /// see implemetation of: OnDeserialize
        ///
        [IgnoreMember]
        private Dictionary<Guid, EntityComponent> componentMap = new Dictionary<Guid, EntityComponent>();
        
        /// <summary>
        /// Not serialized; the logger is created in the constructor, so the deserializer must go
        /// through that constructor.
        /// </summary>
        [IgnoreMember] private readonly ILogger _logger;

        [SerializationConstructor]
        public MappingReference()
        {
            _logger = Logger.GetLogger<MappingReference>();
        }

        /// <summary>
        /// Helps to access components from within the graph.
        /// </summary>
        public EntityComponent GetComponent(Guid componentId)
        {
            // Returns null for an unknown id instead of throwing, so callers must check the
            // result.
            if (componentMap.ContainsKey(componentId)) return componentMap[componentId];
            else return null;
        }

        /// <summary>
        /// Appends new components to list if within array.
        /// Overrides all existing data.
        /// </summary>
        public void AddComponent(EntityComponent[] components)
        {
            // Clears first, so the result holds exactly the given components and none of the old
            // ones; a null array throws after the clear has already run.
            Clear();

            foreach (var component in components)
            {
                AddComponent(component);
            }
        }

        /// <summary>
        /// This methods clears the reference list.
        /// It can be necessary to caclulate the Reference list 
        /// link can not be guaranteed not to duplicate entries
        /// </summary>
        public void Clear()
        {
            referenceList.Clear();
            componentMap.Clear();
        } 

        /// <summary>
        /// helps to set or replace components within the mapping reference.
        /// </summary>
        ///
        public void AddComponent(EntityComponent component)
        {
            // A known id replaces the stored component but keeps its place in the list, so the
            // list never holds an id twice.
            var id = component.guid;

            if (componentMap.ContainsKey(id))
            {
                componentMap[id] = component;
            }
            else
            {
                componentMap.Add(id, component);
                referenceList.Add(id);
            }
        }

        /// <summary>
        /// Rebuilds the component map from the provided world.
        /// </summary>
        /// <param name="world"></param>
        public void OnDeserialize(IWorldOfEntities world)
        {
            // The map is rebuilt from the saved id list; duplicate ids in the list are looked up
            // only once.
            componentMap.Clear();

            foreach (var componentGuid in referenceList)
            {
                if (!componentMap.ContainsKey(componentGuid))
                {
                    componentMap.Add(componentGuid, world.GetComponentByID(componentGuid));
                }

                // Every saved id must resolve in the world, otherwise loading stops with an
                // exception naming that id.
                if (componentMap[componentGuid] == null)
                {
                    throw new Exception("Entity : " + componentGuid + " Is not set to a component");
                }
            }
        }

        /// <summary>
        /// Helps to recover references for a copy of a world
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="otherWorld"></param>
        /// <param name="otherReference"></param>
        public void RecoverTransformsFromOriginal(Entity entity, IWorldOfEntities otherWorld,
            MappingReference otherReference)
        {
            // Components are matched by entity name, not id, because a copied world gives its
            // components new ids.
            var transforms = entity.root.GetComponentsInChildren<TransformComponent>();
            componentMap.Clear();
            referenceList.Clear();

            foreach (Guid componentGuid in otherReference.referenceList)
            {
                EntityComponent otherNode = otherWorld.GetComponentByID(componentGuid);
                // When several transforms share a name, Array.Find picks the first in hierarchy
                // order.
                EntityComponent component = Array.Find(transforms, e => e.entity.name == otherNode.entity.name);

                if (component != null)
                {
                    AddComponent(component);
                }
                else
                {
                    // An unmatched name is logged and skipped, so this copy can end up with fewer
                    // entries than the original.
                    _logger.Error("copy of original component is not found by name " + otherNode.entity.name);
                }
            }
        }

        /// <summary>
        /// Copies all data from other reference
        /// </summary>
        /// <param name="otherReference"></param>
        public void CopyFrom(MappingReference otherReference)
        {
            componentMap.Clear();
            referenceList.Clear();

            // Rebuilds the list from the other map's enumeration order rather than copying its
            // referenceList.
            foreach (var keypair in otherReference.componentMap)
            {
                componentMap.Add(keypair.Key, keypair.Value);
                referenceList.Add(keypair.Key);
            }
        }

        /// <summary>
        /// Helps to swap reference data without having to re-create mapping reference or 
        /// update consumers. 
        /// </summary>
        /// <param name="oldId"></param>
        /// <param name="newId"></param>
        public void Internal_UpdateId(Guid oldId, Guid newId)
        {
            // An unknown oldId is ignored.
            if (componentMap.ContainsKey(oldId))
            {
                var IndexInReferenceList = referenceList.IndexOf(oldId);
                referenceList.RemoveAt(IndexInReferenceList);
                // The new id takes the old id's slot, so enumeration order does not change.
                referenceList.Insert(IndexInReferenceList, newId);
                EntityComponent component = componentMap[oldId];
                componentMap.Remove(oldId);
                // If newId is already mapped, its component is overwritten by the one moved from
                // oldId.
                if (componentMap.ContainsKey(newId))
                {
                    componentMap[newId] = component;
                }
                else
                {
                    componentMap.Add(newId, component);
                }
            }
        }

        /// <summary>
        /// Yields in list order; an id missing from the map makes enumeration throw.
        /// </summary>
        public IEnumerator<EntityComponent> GetEnumerator()
        {
            foreach (var componentGuid in referenceList)
            {
                yield return componentMap[componentGuid];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

}
