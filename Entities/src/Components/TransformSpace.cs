namespace Entities.Components
{
    /// <summary>
    /// The axes a move or rotation is given in: the transform's own (Self) or the world's.
    /// </summary>
    public enum TransformSpace
    {
        World,
        Self
    }
}
