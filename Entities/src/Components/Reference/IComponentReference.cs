using System;
using Entities.Persistence.IWorld;

namespace Entities.Components.Reference
{
    /// <summary>
    /// A saved link to a component of any type, held by its component id and resolved against a
    /// world.
    /// </summary>
    public interface IComponentReference
    {
        Guid ComponentID { get; }
        EntityComponent BaseComponent { get; set; }
        Type BaseComponentType { get; }
        void Deserialize(IWorldOfEntities world);
        void External_UpdateId(Guid newId);
    }
}
