namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// Side of the curve an infinity evaluation is done on.
    /// </summary>
    public enum Infinity
    {
        Pre,
        Post
    }
}
