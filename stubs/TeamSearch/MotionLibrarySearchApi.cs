// Stands in for the hosted motion-library search service and its client's MotionLibrarySearchApi.
// The catalogue it searches is a JSON array of asset records (the fields of MotionLibraryAssetHit,
// plus updated_at) read on every search from the file path or http URL (such as the backend
// stand-in's on 127.0.0.1) that the setting "MotionLibrarySearch.Catalogue" names. Text queries
// match word prefixes in the searchable attributes; filters, facet filters, facet counts, pages
// and the sorting index work as the callers use them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Algolia.Search.Models.Search;
using Jalvorix.Configuration;
using Newtonsoft.Json.Linq;

namespace TeamSearch
{
    public class MotionLibrarySearchApi
    {
        public const int HITS_PER_PAGE = 20;

        /// <summary>
        /// Setting naming the file path or http(s) URL of the catalogue; unset means an empty
        /// catalogue.
        /// </summary>
        public const string CATALOGUE_SETTING = "MotionLibrarySearch.Catalogue";

        /// <summary>
        /// Earlier attributes weigh more in the text ranking.
        /// </summary>
        private static readonly string[] s_searchableAttributes = { "title", "organization", "categories", "sub_categories", "basic_motions", "custom_tags" };
        private static readonly string[] s_facetAttributes = { "categories", "sub_categories", "basic_motions", "custom_tags", "is_looping", "actor_gender", "organization", "price_category", "fps" };
        private static readonly HttpClient s_httpClient = new HttpClient();

        private LibraryResultsSorting _sorting = LibraryResultsSorting.Default;

        public void SetMotionLibrarySearchIndex(LibraryResultsSorting sorting) => _sorting = sorting;

        public async Task<SearchResponse<T>> SearchMotionLibrary<T>(SearchFilterInput searchInput)
        {
            var records = await LoadCatalogue();
            var words = Tokenize(searchInput.query);

            var matches = new List<(JObject record, int score)>();
            foreach (var record in records)
            {
                int score = Score(record, words);
                if (score >= 0 && MatchesFilters(record, searchInput)) matches.Add((record, score));
            }

            // OrderBy is stable, so ties keep the catalogue order.
            var ordered = _sorting == LibraryResultsSorting.RecentlyUpdated
                ? matches.OrderByDescending(m => (double?)m.record["updated_at"] ?? 0d)
                : matches.OrderByDescending(m => m.score);

            int page = Math.Max(0, searchInput.page);
            return new SearchResponse<T>
            {
                Hits = ordered.Skip(page * HITS_PER_PAGE).Take(HITS_PER_PAGE).Select(m => m.record.ToObject<T>()).ToList(),
                NbHits = matches.Count,
                NbPages = (matches.Count + HITS_PER_PAGE - 1) / HITS_PER_PAGE,
                Facets = CountFacets(matches.Select(m => m.record), searchInput.facets),
            };
        }

        private static async Task<List<JObject>> LoadCatalogue()
        {
            var source = SettingsManager.Current.GetValue<string>(CATALOGUE_SETTING, null);
            if (string.IsNullOrWhiteSpace(source)) return new List<JObject>();

            string json = source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? await s_httpClient.GetStringAsync(source)
                : await File.ReadAllTextAsync(source);

            return JArray.Parse(json).OfType<JObject>().ToList();
        }

        private static List<string> Tokenize(string text) =>
            string.IsNullOrWhiteSpace(text)
                ? new List<string>()
                : text.ToLowerInvariant().Split(new[] { ' ', '\t', ',', '-', '_', '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        /// <summary>
        /// Every word must match some searchable attribute (the last word as a prefix); -1 when one
        /// does not. A word scores more in an earlier attribute.
        /// </summary>
        private static int Score(JObject record, List<string> words)
        {
            int score = 0;
            for (int w = 0; w < words.Count; w++)
            {
                bool isLast = w == words.Count - 1;
                int best = -1;
                for (int a = 0; a < s_searchableAttributes.Length && best < 0; a++)
                {
                    foreach (var value in Values(record, s_searchableAttributes[a]))
                    {
                        if (Tokenize(value).Any(t => t == words[w] || (isLast && t.StartsWith(words[w], StringComparison.Ordinal))))
                        {
                            best = s_searchableAttributes.Length - a;
                            break;
                        }
                    }
                }
                if (best < 0) return -1;
                score += best;
            }
            return score;
        }

        private static bool MatchesFilters(JObject record, SearchFilterInput input)
        {
            if (input.filters != null)
            {
                foreach (var (facet, values) in input.filters)
                {
                    if (values == null || values.Count == 0) continue;
                    if (!Values(record, facet).Any(v => values.Contains(v, StringComparer.OrdinalIgnoreCase))) return false;
                }
            }

            if (input.facetFilters != null)
            {
                foreach (var group in input.facetFilters)
                {
                    if (group == null) continue;
                    if (!group.Any(filter => MatchesFacetFilter(record, filter))) return false;
                }
            }

            return true;
        }

        private static bool MatchesFacetFilter(JObject record, string filter)
        {
            int colon = filter.IndexOf(':');
            if (colon < 0) return false;
            var attribute = filter.Substring(0, colon);
            var value = filter.Substring(colon + 1);
            return Values(record, attribute).Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
        }

        private static Dictionary<string, Dictionary<string, long>> CountFacets(IEnumerable<JObject> records, List<string> facets)
        {
            var result = new Dictionary<string, Dictionary<string, long>>();
            if (facets == null || facets.Count == 0) return result;

            var names = facets.Contains("*") ? s_facetAttributes : s_facetAttributes.Where(facets.Contains).ToArray();
            foreach (var record in records)
            {
                foreach (var name in names)
                {
                    foreach (var value in Values(record, name).Distinct())
                    {
                        if (!result.TryGetValue(name, out var counts)) result[name] = counts = new Dictionary<string, long>();
                        counts[value] = counts.TryGetValue(value, out var n) ? n + 1 : 1;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The attribute's values as text: each element of an array; booleans as "true"/"false".
        /// </summary>
        private static IEnumerable<string> Values(JObject record, string attribute)
        {
            var token = record[attribute];
            if (token == null || token.Type == JTokenType.Null) yield break;

            var items = token is JArray array ? (IEnumerable<JToken>)array : new[] { token };
            foreach (var item in items)
            {
                if (item.Type == JTokenType.Null) continue;
                yield return item.Type switch
                {
                    JTokenType.Boolean => (bool)item ? "true" : "false",
                    JTokenType.Float => ((double)item).ToString(CultureInfo.InvariantCulture),
                    _ => item.ToString(),
                };
            }
        }
    }
}
