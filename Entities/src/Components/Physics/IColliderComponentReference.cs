/*
 * Component reference limited to types that are both entity components and colliders; it adds no
 * members.
 */
using Entities.Components.Reference;
using MessagePack;

namespace Entities.Components.Physics
{
    [MessagePackObject(false)]
    public class IColliderComponentReference<T> : ComponentReference<T> where T : EntityComponent, ICollider
    {
        
    }
}
