// Stands in for the motion-library search client's SearchFilterInput: the text query, the page and
// the filters of one search.
using System.Collections.Generic;

namespace TeamSearch
{
    public class SearchFilterInput
    {
        public string query;
        public int page;
        /// <summary>
        /// Facet name -> accepted values. A hit must hold one of the values of every facet named.
        /// </summary>
        public Dictionary<string, List<string>> filters;
        /// <summary>
        /// Groups of "attribute:value" strings. A hit must match one entry of every group.
        /// </summary>
        public List<List<string>> facetFilters;
        /// <summary>
        /// Facets whose value counts are returned; "*" means all of them.
        /// </summary>
        public List<string> facets;
        /// <summary>
        /// Whether the search counts in the service's search analytics; the stand-in keeps none.
        /// </summary>
        public bool analytics;

        public SearchFilterInput(string query, int page, Dictionary<string, List<string>> filters, List<List<string>> facetFilters, List<string> facets, bool analytics = false)
        {
            this.query = query;
            this.page = page;
            this.filters = filters;
            this.facetFilters = facetFilters;
            this.facets = facets;
            this.analytics = analytics;
        }

        public void SetPage(int page) => this.page = page;
    }
}
