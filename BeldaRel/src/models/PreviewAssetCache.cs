using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BeldaRel.models {
    
    /// <summary>
    /// Caches preview data by key; Add and Get take the lock, but Contains reads the dictionary
    /// without it.
    /// </summary>
    internal class PreviewAssetCache<T> {
        private object threadLock = new object();
        private Dictionary<string, T> cache = new Dictionary<string, T>();

        public bool Contains(string key) => cache.ContainsKey(key);
        public T Get(string key) {
            lock (threadLock) {
                return cache[key];
            }
        }

        /// <summary>
        /// The retriever runs outside the lock, so two callers can fetch the same key at once; the
        /// second check, taken under the lock, skips the Add when another caller finished first.
        /// </summary>
        public async Task<T> GetOrAdd(string key, Func<Task<T>> retreiver) {
            if (!Contains(key)) {
                var data = await retreiver();
                lock (threadLock) {
                    if (!cache.ContainsKey(key)) cache.Add(key, data);
                }
            }

            // Reads back from the cache, so callers get the first stored value even if their own
            // fetch finished later.
            return Get(key);
        }

        public void Add(string key, T data) {
            lock (threadLock) {
                cache.Add(key, data);
            }
        }

        public int Count {
            get {
                lock (threadLock) { 
                    return cache.Count;
                }
            }
        } 
    }

    /// <summary>
    /// Process-wide singletons, shared by every caller of Instance.
    /// </summary>
    internal class SingleShotCache : PreviewAssetCache<Entities.Persistence.World> {
        public static SingleShotCache Instance { get; } = new SingleShotCache();
    }

    internal class ThumbnailCache : PreviewAssetCache<byte[]> {
        public static ThumbnailCache Instance { get; } = new ThumbnailCache();
    }
}
