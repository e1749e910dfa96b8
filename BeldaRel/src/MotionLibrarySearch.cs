/*
 * Wraps the motion-library search API. It builds SearchFilterInput objects from text, page, facet
 * filters and id lists, runs them, and returns the response together with its input.
 * InitializeMotionLibrarySearchApi must run before any search, because every search goes through
 * _motionLibrarySearchApi and ClearTeam sets it back to null. SetAllMotionLibraryAssetsCache runs
 * one unfiltered query to fill cachedAllMotionLibraryAssets and to build
 * currentSearchFacetsDictionary, the facet values offered as filter options. It uses the
 * organization map from SetOrganizationCache to show publisher names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Algolia.Search.Models.Search;
using Entities.Abstractions.Generics;
using BeldaRel.models;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.auth;
using TeamSearch;
using TeamSearch.models;

namespace BeldaRel
{
    public class MotionLibrarySearch
    {
        /// <summary>
        /// These are compared with facet keys returned by the search; publisher and price facets
        /// get special display strings.
        /// </summary>
        public static readonly string PUBLISHERS_FACET_NAME = "organization";
        public static readonly string PRICE_FACET_NAME = "price_category";
        public static readonly string CATEGORIES_FACET_NAME = "categories";
        
        /// <summary>
        /// Facet values with fewer hits are left out of the filter options: a value with 9 hits is
        /// dropped, one with 10 is kept.
        /// </summary>
        private const int MIN_SEARCH_PARAMETER_HITS_FILTER = 10;
        /// <summary>
        /// Only facet keys in this list enter currentSearchFacetsDictionary.
        /// </summary>
        private readonly List<string> _searchFacetsToShow = new List<string>
        {
            "categories",
            "is_looping",
            "actor_gender",
            "organization",
            "price_category",
            "sub_categories"
        };

        /// <summary>
        /// Maps price_category values to display text; any other value gets an empty display
        /// string.
        /// </summary>
        private readonly Dictionary<string, string> _priceCategoryToDisplayName = new Dictionary<string, string>
        {
            {"STANDARD", "$3"},
            {"PLUS", "$6"},
            {"PRO", "$20"},
        };

        /// <summary>
        /// Read by GetOrganizationName, which needs SetOrganizationCache to have run first.
        /// </summary>
        private Dictionary<string, GarmeDor.models.RmpOrganization> _organizationsCache;
        /// <summary>
        /// Keyed by facet name and rebuilt on each populate pass; a facet is absent when none of
        /// its values reach the hit threshold.
        /// </summary>
        public readonly Dictionary<string, EventList<IMotionLibrarySearchParameter>> currentSearchFacetsDictionary =
            new Dictionary<string, EventList<IMotionLibrarySearchParameter>>();
        
        /// <summary>
        /// Filled by SetAllMotionLibraryAssetsCache and not cleared anywhere in this class.
        /// </summary>
        public readonly EventList<MotionLibraryAssetViewData> cachedAllMotionLibraryAssets =
            new EventList<MotionLibraryAssetViewData>();
        private readonly AuthEnvironment _environment;
        
        private MotionLibrarySearchApi _motionLibrarySearchApi;

        public event EventHandler<string> onSearchRequested;
        public event EventHandler onSearchResultsReturned;

        public MotionLibrarySearch(AuthEnvironment environment)
        {
            _environment = environment;
        }

        public async Task<LibrarySearchResults> SearchMotionLibrary(
            string textQuery = "",
            int page = 0,
            Dictionary<string, List<string>> filters = null,
            LibraryResultsSorting sorting = LibraryResultsSorting.Default,
            List<string> idsToSearch = null)
        {
            // The index is set from the sorting on every call, and that choice stays on the shared
            // API object for later searches.
            onSearchRequested?.Invoke(this, textQuery);
            _motionLibrarySearchApi.SetMotionLibrarySearchIndex(sorting);
            // The fresh list of lists is the one that idsToSearch is appended to.
            var searchInput = new SearchFilterInput(
                textQuery,
                page,
                filters,
                new List<List<string>>(),
                new List<string>() { "*" },
                true
            );

            // The whole id list is added as one inner list of the facet filters.
            if (idsToSearch != null) searchInput.facetFilters.Add(idsToSearch);
            
            SearchResponse<MotionLibraryAssetHit> searchResponse = await SearchMotionLibrary(searchInput, page);

            // A non-null but empty id list can match nothing, so after the query its hits are
            // cleared and the counts set to zero; a null list skips this.
            if (idsToSearch?.Count == 0)
            {
                searchResponse.Hits.Clear();
                searchResponse.NbPages = 0;
                searchResponse.NbHits = 0;
            }
            
            return new LibrarySearchResults(searchResponse, searchInput);
        }

        /// <summary>
        /// A page past the end is retried at the last page. Example: requesting page 5 when NbPages
        /// is 3 sets page 2 and reruns the query; the event fires once, after the final response.
        /// </summary>
        private async Task<SearchResponse<MotionLibraryAssetHit>> SearchMotionLibrary(SearchFilterInput searchInput, int requestedPage = 0)
        {
            SearchResponse<MotionLibraryAssetHit> searchResponse = await _motionLibrarySearchApi.SearchMotionLibrary<MotionLibraryAssetHit>(searchInput);
            if (requestedPage > searchResponse.NbPages)
            {
                // SetPage changes the caller's SearchFilterInput, so the LibrarySearchResults
                // built from it shows the page that was actually fetched.
                searchInput.SetPage(searchResponse.NbPages-1);
                searchResponse = await _motionLibrarySearchApi.SearchMotionLibrary<MotionLibraryAssetHit>(searchInput);
            }
            
            onSearchResultsReturned?.Invoke(this, EventArgs.Empty);
            
            return searchResponse;
        }

        public async Task<LibrarySearchResults> SearchForSpecificPublisher(string publisherId,
            LibraryResultsSorting sorting = LibraryResultsSorting.Default, 
            List<string> idsToSearch = null)
        {
            return await SearchForSpecificFacetParameter(PUBLISHERS_FACET_NAME, publisherId, sorting, idsToSearch);
        }
        
        public async Task<LibrarySearchResults> SearchForSpecificCategory(string categoryName,
            LibraryResultsSorting sorting = LibraryResultsSorting.Default, 
            List<string> idsToSearch = null)
        {
            return await SearchForSpecificFacetParameter(CATEGORIES_FACET_NAME, categoryName, sorting, idsToSearch);
        }
        
        private async Task<LibrarySearchResults> SearchForSpecificFacetParameter(string facetName, string parameterName,
            LibraryResultsSorting sorting = LibraryResultsSorting.Default, 
            List<string> idsToSearch = null)
        {
            // A single-entry filter map: the facet name mapped to a one-item list holding the
            // value.
            var filters = new Dictionary<string, List<string>>()
            {
                {
                    facetName, new List<string> { parameterName }
                }
            };

            // Text is passed as null here, not as the empty-string default.
            return await SearchMotionLibrary(textQuery: null, filters: filters, sorting: sorting, idsToSearch: idsToSearch);
        }

        public void ClearTeam()
        {
            // The next InitializeMotionLibrarySearchApi call then creates a fresh API object.
            _motionLibrarySearchApi = null;
        }

         /// <summary>
         /// Runs synchronously and returns a completed task; an existing API is reused and only its
         /// index changes, and the progressor must be non-null because Report is called on it
         /// directly.
         /// </summary>
         internal Task InitializeMotionLibrarySearchApi(IProgress<float> progressor, LibraryResultsSorting sortingType = LibraryResultsSorting.RecentlyUpdated)
        {
            if(_motionLibrarySearchApi == null) _motionLibrarySearchApi = new MotionLibrarySearchApi();
            _motionLibrarySearchApi.SetMotionLibrarySearchIndex(sortingType);
            progressor.Report(0.4f);
            return Task.CompletedTask;
        }

        internal async Task SetAllMotionLibraryAssetsCache(IProgress<float> progressor)
        {
            // Page 0 with no filters, so only the hits of this one response are cached.
            var searchInput = new SearchFilterInput(
                "",
                0,
                null,
                null,
                new List<string>() { "*" }
            );
            
            SearchResponse<MotionLibraryAssetHit> searchResponse = await _motionLibrarySearchApi.SearchMotionLibrary<MotionLibraryAssetHit>(searchInput);
            progressor.Report(0.5f);
            
            // Facets come from the unfiltered response, so the filter options describe the whole
            // library rather than any later search.
            PopulateCurrentSearchFacetsDictionary(searchResponse.Facets, currentSearchFacetsDictionary);
            cachedAllMotionLibraryAssets.AddRange(searchResponse.Hits.Select(
                x => new MotionLibraryAssetViewData(x)));
            progressor.Report(0.6f);
        }

        /// <summary>
        /// The target is cleared first. For each listed facet, values under the threshold are
        /// skipped; a publisher value shows its organization name, or its id if unknown, a price
        /// value shows its mapped text, and every other value gets an empty display string.
        /// </summary>
        private void PopulateCurrentSearchFacetsDictionary(Dictionary<string, Dictionary<string, long>> facetsInput, Dictionary<string, EventList<IMotionLibrarySearchParameter>> eventDictionaryToAddTo)
        {
            eventDictionaryToAddTo.Clear();
            foreach (var (facet, facetParameters) in facetsInput)
            {
                if(!_searchFacetsToShow.Contains(facet)) continue;
                
                foreach (var (paramName, parameterCount) in facetParameters)
                {
                    if (parameterCount < MIN_SEARCH_PARAMETER_HITS_FILTER) continue;
                    var displayString = "";
                    
                    if (facet == PUBLISHERS_FACET_NAME)
                    {
                        displayString = GetOrganizationName(paramName);
                    } 
                    else if (facet == PRICE_FACET_NAME)
                    {
                        if(_priceCategoryToDisplayName.ContainsKey(paramName))
                            displayString = _priceCategoryToDisplayName[paramName];
                    }
                    
                    // A facet's list is created only when its first value passes the threshold.
                    if (!eventDictionaryToAddTo.ContainsKey(facet))
                    {
                        eventDictionaryToAddTo.Add(facet, new EventList<IMotionLibrarySearchParameter>());
                    }

                    eventDictionaryToAddTo[facet].Add(new MotionLibraryFacetParameter(facet, paramName, displayString, parameterCount));
                }
            }
        }

        internal void SetOrganizationCache(Dictionary<string, RmpOrganization> organizationsCache)
        {
            _organizationsCache = organizationsCache;
        }
        
        internal string GetOrganizationName(string id)
        {
            // An unknown id is returned unchanged as its own display name.
            return _organizationsCache.ContainsKey(id) ? _organizationsCache[id].name : id;
        }

        /// <summary>
        /// Scans the facet's values in order and returns the first whose filter name matches; null
        /// when the facet or the value is absent, including values dropped by the threshold.
        /// </summary>
        internal IMotionLibrarySearchParameter GetSearchParameter(string categoryName, string parameterName)
        {
            if (currentSearchFacetsDictionary.ContainsKey(categoryName))
            {
                var categoryParameterList = currentSearchFacetsDictionary[categoryName];
                foreach (var parameter in categoryParameterList)
                {
                    if (parameter.GetFilterParameterName().Equals(parameterName))
                    {
                        return parameter;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Pairs a response with the SearchFilterInput that produced it, so a caller can reuse the
        /// same filters and page.
        /// </summary>
        public class LibrarySearchResults
        {
            public readonly SearchResponse<MotionLibraryAssetHit> searchResponse;
            public readonly SearchFilterInput searchFilterInput;
            public readonly LibraryResultsSorting sorting;


            public LibrarySearchResults(SearchResponse<MotionLibraryAssetHit> searchResponse, SearchFilterInput searchFilterInput = null,
                LibraryResultsSorting sorting = LibraryResultsSorting.Default)
            {
                this.searchResponse = searchResponse;
                this.searchFilterInput = searchFilterInput;
                this.sorting = sorting;
            }
        }
    }
}
