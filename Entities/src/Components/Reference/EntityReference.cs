/*
 * Serializable link to an entity that stores only the entity's id and resolves the entity object
 * from a world after deserialization. Setting the entity keeps the world's indexer in step: the
 * old entity's entry is removed, the new one is added, the id is updated and listeners are
 * notified. For a freshly loaded reference, Deserialize must run before entity returns anything.
 */
using MessagePack;
using Entities.Persistence.IWorld;
using System;

namespace Entities.Components.Reference
{
    [MessagePackObject(false)]
    public class EntityReference
    {
        [IgnoreMember]
        private Entity _entity = null;

        public event EventHandler<Entity> onEntityChanged;

        [Key("entityId")]
        internal Guid entityId { get; set; }

        [IgnoreMember]
        public Entity entity
        {
            get
            {
                return _entity;
            }
            internal set
            {
                //World Indexer DeIndexing.
                if(_entity != null && _entity.world != null)
                    _entity.world.Indexer.DeIndexEntityReference(new EntityReferenceContainer(_entity.guid, this));

                //World Indexer indexing.
                //Value may be null.
                if(value != null && value.world != null)
                    value.world.Indexer.IndexEntityReference(new EntityReferenceContainer(value.guid, this));

                _entity = value;
                // Clearing the entity stores Guid.Empty, which Deserialize later treats as no
                // entity.
                entityId = _entity == null ? Guid.Empty : value.guid;
                onEntityChanged?.Invoke(this, _entity);
            }
        }

        internal void Internal_UpdateId()
        {
            entityId = _entity.guid;
        }

        /// <summary>
        /// Changes only the stored id and leaves both the resolved entity and the indexer as they
        /// are.
        /// </summary>
        internal void External_UpdateId(Guid id)
        {
            entityId = id;
        }

        public void Deserialize(IWorldOfEntities world)
        {
            // Resolves the entity and indexes it without raising onEntityChanged.
            _entity = entityId != Guid.Empty ? world.GetEntityByID(entityId) : null;
            if(_entity != null)
                world.Indexer.IndexEntityReference(new EntityReferenceContainer(_entity.guid, this));
        }

        /// <summary>
        /// Checks only the resolved entity, not the stored id.
        /// </summary>
        public bool IsValid() => _entity != null;
    }
}
