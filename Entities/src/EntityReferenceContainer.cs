/*
 * Pairs an entity guid with an EntityReference; both are set once in the constructor and are
 * read-only outside it.
 */
using System;
using Entities.Components.Reference;

namespace Entities
{
    public class EntityReferenceContainer
    {
        public Guid entityGuid { get; private set; }
        
        public EntityReference reference { get; private set; }

        public EntityReferenceContainer(Guid guid, EntityReference reference)
        {
            entityGuid = guid;
            this.reference = reference;
        }
    }
}
