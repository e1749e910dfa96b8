using System;

namespace Entities.Components
{
    /// <summary>
    /// Logic and data attached to an entity, known by its id.
    /// </summary>
    public interface IEntityComponent
    {
        Guid guid { get; set; }
        string Name { get; }
        string FriendlyName { get; }
        Entity entity { get; }
        void InitEntity(Entity entity);
    }
}
