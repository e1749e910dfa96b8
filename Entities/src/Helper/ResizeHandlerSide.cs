namespace Entities.Helper
{
    /// <summary>
    /// Which border of a segment is dragged; Both moves the whole segment.
    /// </summary>
    public enum ResizeHandlerSide
    {
        Both,
        Left,
        Right
    }
}
