/*
 * Lists the pending changes Transform tracks: position or rotation, local or world.
 */
namespace EntityTypes
{
    public enum TransformDirtyState
    {
        LocalSpacePosition,
        LocalSpaceRotation,
        WorldSpacePosition,
        WorldSpaceRotation
    }
}
