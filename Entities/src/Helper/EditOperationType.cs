namespace Entities.Helper
{
    /// <summary>
    /// The kind of key edit an EditCurveOperation applies to a curve.
    /// </summary>
    public enum EditOperationType
    {
        Add,
        Move,
        MoveRange,
        Remove
    }
}
