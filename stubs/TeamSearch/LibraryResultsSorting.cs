// Stands in for the motion-library search client's LibraryResultsSorting: each value names one
// index (one ordering) of the hosted search service.
namespace TeamSearch
{
    public enum LibraryResultsSorting
    {
        /// <summary>Ordered by how well the text query matches.</summary>
        Default,
        /// <summary>Same ordering as Default.</summary>
        Relevance,
        /// <summary>Same ordering as Default.</summary>
        BestMatch,
        /// <summary>Latest updated_at first.</summary>
        RecentlyUpdated,
    }
}
