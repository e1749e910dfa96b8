/*
 * Lets a type hold a settable list of component references and refresh it on request.
 */
using System.Collections.Generic;
using Entities.Components.Reference;

namespace EntitiesUserFunctions
{
    public interface IListenForComponentReferences
    {
        List<IComponentReference> affectedComponentRefs { get; set; }

        void UpdateAffectedComponentReferences();
    }
}
