/*
 * Builds one Polly pipeline for AppSync calls: an outer request collapser, which joins concurrent
 * executions sharing a key into one, wrapped around an in-memory cache policy. The cache's hit,
 * miss and put callbacks count into public counters and, when the stats flag is on, log with the
 * context guid. Cache get and put errors are always logged. RemoveCacheEntry and LogCacheStats
 * reach the same MemoryCache directly, outside the policy.
 */
using System;
using System.Net.Http;
using Entities.Abstractions.Helper;
using Entities.Helper;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Polly;
using Polly.Caching;
using Polly.Caching.Memory;
using Polly.Contrib.DuplicateRequestCollapser;
using GarmeDor.models.auth;
using Serilog;

namespace GarmeDor
{
    public class ResiliencePolicy
    {
        /// <summary>
        /// Set once in the constructor; calls are meant to run through it.
        /// </summary>
        internal IAsyncPolicy AsyncPolicy { get; private set; }

        private readonly MemoryCache _memoryCache;

        private readonly ILogger _logger;

        internal static readonly string
            GuidKey =
                "Guid"; // Used for to make sure keys in context and cache are unique, since context values get stored after cacheHit

        public int CacheHits { get; private set; }
        public int CacheMisses { get; private set; }
        public int CachePuts { get; private set; }

        internal ResiliencePolicy()
        {
            _logger = Logger.GetLogger().ForContext<ResiliencePolicy>();

            _memoryCache = new MemoryCache(new MemoryCacheOptions());
            var cacheProvider = new MemoryCacheProvider(_memoryCache);
            // Takes each entry's lifetime from the execution context instead of a fixed TTL. A
            // call that supplies no lifetime gets zero and is therefore not cached.
            var contextualTtl = new ContextualTtl();

            var cachePolicy = Policy.CacheAsync(cacheProvider, contextualTtl,
                (_ctx, _key) =>
                {
                    CacheHits++;
                    if (FeatureFlags.EntitiesResilience.LogCacheStats)
                        _logger.Debug("Did HIT cache. " + GetDebugMessage(_ctx, _key));
                },
                (_ctx, _key) =>
                {
                    CacheMisses++;
                    if (FeatureFlags.EntitiesResilience.LogCacheStats)
                        _logger.Debug("Did MISS cache. " + GetDebugMessage(_ctx, _key));
                },
                (_ctx, _key) =>
                {
                    CachePuts++;
                    if (FeatureFlags.EntitiesResilience.LogCacheStats)
                        _logger.Debug("Did PUT cache. " + GetDebugMessage(_ctx, _key));
                },
                (_, _key, _exc) =>
                {
                    _logger.Error($"onCacheGetError: key: {_key}, exc: {_exc}");
                },
                (_, _key, _exc) =>
                {
                    _logger.Error($"onCachePutError: key: {_key}, exc: {_exc}");
                });

            var requestCollapserPolicy = AsyncRequestCollapserPolicy.Create();

            // The first argument is outermost, so duplicates are collapsed before the cache is
            // consulted. Concurrent misses on one key then run the underlying call once.
            AsyncPolicy = Policy.WrapAsync(requestCollapserPolicy, cachePolicy);
        }

        internal void RemoveCacheEntry(string key)
        {
            _logger.Debug("Removing cache entry: " + key);
            // Removes directly from the memory cache. The key must be the same string the cache
            // policy stored the entry under.
            _memoryCache?.Remove(key);
        }

        internal void LogCacheStats()
        {
            if (FeatureFlags.EntitiesResilience.LogCacheStats)
            {
                _logger.Verbose(
                        $"Cache hits: {CacheHits}, " +
                        $"misses: {CacheMisses}, puts: {CachePuts}" +
                        $". Cache count: {_memoryCache.Count}"
                );
            }
        }

        private string GetDebugMessage(Context ctx, string key)
        {
            // Includes the guid only when the context carries one under GuidKey.
            if (ctx.TryGetValue(GuidKey, out var guid))
                return $"Ctx: {guid}, key: {key}";
            else // In some cases during cache setup, you don't want the context guid to persist with the value
                return "Key: " + key;
        }
    }
}
