namespace Entities.Helper.Enums
{
    /// <summary>
    /// How an entity is shown: fully, not at all, or as a half transparent ghost.
    /// </summary>
    public enum EntityVisibilityState
    {
        SHOW,
        HIDE,
        GHOST
    }
}
