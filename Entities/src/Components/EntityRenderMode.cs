namespace Entities.Components
{
    /// <summary>
    /// How a view object is drawn.
    /// </summary>
    public enum EntityRenderMode
    {
        Mesh,
        Skeleton
    }
}
