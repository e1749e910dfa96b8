// Stands in for the Algolia search client's SearchResponse<T>: one page of hits of a search, the
// number of hits and pages over all pages, and the facet value counts.
using System.Collections.Generic;

namespace Algolia.Search.Models.Search
{
    public class SearchResponse<T>
    {
        public List<T> Hits { get; set; } = new List<T>();
        public int NbHits { get; set; }
        public int NbPages { get; set; }
        /// <summary>
        /// Facet name -> facet value -> number of hits with that value.
        /// </summary>
        public Dictionary<string, Dictionary<string, long>> Facets { get; set; } = new Dictionary<string, Dictionary<string, long>>();
    }
}
