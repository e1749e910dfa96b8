using System;

namespace Entities.Components
{
    /// <summary>
    /// A component that keeps component ids of its own and rewrites them when a component's id
    /// changes.
    /// </summary>
    public interface IChangeComponentID
    {
        void ChangeComponentID(Guid oldId, Guid newId);
    }
}
