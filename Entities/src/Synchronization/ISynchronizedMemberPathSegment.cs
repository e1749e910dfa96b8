namespace Entities.Synchronization
{
    /// <summary>
    /// A step of a synced member path: <see cref="PathSegment"/> names this object among its
    /// siblings, <see cref="TotalPath"/> is the path from the root down to it.
    /// </summary>
    public interface ISynchronizedMemberPathSegment
    {
        string PathSegment { get; }

        string TotalPath { get; }
    }
}
