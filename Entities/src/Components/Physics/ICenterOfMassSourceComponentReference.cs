using Entities.Components.Reference;
using MessagePack;

namespace Entities.Components.Physics
{
    /// <summary>
    /// A component reference narrowed to components that are also centre-of-mass sources.
    /// </summary>
    [MessagePackObject(false)]
    public class ICenterOfMassSourceComponentReference<T> : ComponentReference<T> where T : EntityComponent, ICenterOfMassSource
    {

    }
}
