/*
 * Persists one object of type T as a serialized file under a root folder, optionally inside a
 * per-team subfolder. Subclasses supply the file name and decide how a loaded object is merged
 * into the live data instance. LoadData reads and deserializes the file, then passes the result to
 * that merge hook. SaveData serializes the current data and writes it while holding a one-slot
 * semaphore.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Entities.Abstractions.Helper.IO;
using Entities.Persistence.Serializer;
using Newtonsoft.Json;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.FileAPI
{
    [Obsolete]
    public abstract class LocalDataPersistenceBase<T> : IDisposable where T : class, new()
    {
        /// <summary>
        /// Shared by every instance that is constructed without a serializer; it writes indented
        /// JSON.
        /// </summary>
        private static readonly IDataSerializer s_defaultDataSerializer = new JsonDataSerializer(Formatting.Indented, true);

        protected readonly string applicationPath;

        /// <summary>
        /// Starts as a fresh T, so callers can read it before any load. The base LoadData never
        /// replaces it; only the UpdateFromLocalFile override changes its contents.
        /// </summary>
        public T data { get; protected set; } = new T();

        protected readonly IDataSerializer dataSerializer = s_defaultDataSerializer;
        
        protected abstract string GetDataFileName();

        protected abstract void UpdateFromLocalFile(T teamData);

        protected LocalDataPersistenceBase(string applicationPath, IDataSerializer dataSerializer = null)
        {
            this.applicationPath = applicationPath;
            if (dataSerializer != null)
                this.dataSerializer = dataSerializer;
        }

        /// <summary>
        /// Has a count of one, so at most one SaveData write per instance is in flight at a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1,1);
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) { }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Example: root /app, file a.json and team t1 give /app/t1/a.json with '/' as the
        /// separator. A null or empty team id gives /app/a.json.
        /// </summary>
        protected string GetFullDataPath(string teamId)
            => string.IsNullOrEmpty(teamId)
                ? $"{applicationPath}{Path.DirectorySeparatorChar}{GetDataFileName()}"
                : $"{applicationPath}{Path.DirectorySeparatorChar}{teamId}{Path.DirectorySeparatorChar}{GetDataFileName()}";

        public virtual async Task<T> LoadData(TeamId teamId, IProgress<float> progress = null)
        {
            // A missing file yields null, not the current data.
            if (!IOHelper.FileExists(GetFullDataPath(teamId.Value))) return null;
            
            byte[] localFileData = await IOHelper.ReadFileBytesAsync(GetFullDataPath(teamId.Value));
            T localDashboardData = dataSerializer.Deserialize<T>(localFileData);
            UpdateFromLocalFile(localDashboardData);
            return localDashboardData;
        }

        public virtual async Task SaveData(TeamId teamId)
        {
            // Serialized before waiting on the semaphore, so the bytes written are the data as it
            // stood when the call was made.
            byte[] fileData = dataSerializer.Serialize(data);

            await _semaphoreSlim.WaitAsync();
            try
            {
                await IOHelper.WriteToFileAsync(GetFullDataPath(teamId?.Value), fileData);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }
    }
}
