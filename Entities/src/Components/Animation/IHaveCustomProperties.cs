using Entities.Animation.CustomProperties;

namespace Entities.Components.Animation
{
    /// <summary>
    /// A component that holds named custom properties that can be animated.
    /// </summary>
    public interface IHaveCustomProperties
    {
        BaseCustomProperty GetPropertyByName(string name);
    }
}
