using System;

namespace Entities.Components.Reference
{
    /// <summary>
    /// Anything that stores component ids and rewrites them when a component's id changes.
    /// ComponentID is the id a single reference points at; holders of many ids (lists,
    /// dictionaries, mappings) stand for no single id and keep the empty one.
    /// </summary>
    public interface IComponentReferenceIDHandler
    {
        Guid ComponentID => Guid.Empty;
        void Internal_UpdateId(Guid oldId, Guid newId);
    }
}
