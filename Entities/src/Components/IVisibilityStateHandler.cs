using Entities.Helper.Enums;

namespace Entities.Components
{
    /// <summary>
    /// A component that updates its meshes when its entity's visibility state changes.
    /// </summary>
    public interface IVisibilityStateHandler
    {
        void OnEntityVisibilityStateChange(EntityVisibilityState newState);
    }
}
