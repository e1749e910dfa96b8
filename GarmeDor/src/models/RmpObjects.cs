/*
 * Base types for synced objects. RmpObjectBaseDTO carries the shared JSON fields of server
 * payloads, with timestamps converted to long by TimestampConverter. RmpAssetBase is the runtime
 * model, holding the same data plus a local sync timestamp and raising onAssetDeleted and
 * onAssetUpdated. RmpSceneAssetBase adds project, scene and asset ids and takes its ID from
 * asset_id. RmpAssetBase<T> gives a single UpdateFrom path: shared fields first, then the subclass
 * hook UpdateFromImpl, then one update event.
 */
using System;
using Newtonsoft.Json;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using GarmeDorUtil;

namespace GarmeDor.models
{
    #region GarmeDor.models.RmpObjects

    public abstract class RmpObjectBaseDTO
    {
        [JsonProperty("team_id")] public TeamId TeamId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("operation")] public string Operation { get; set; }

        [JsonProperty("last_modified")]
        [JsonConverter(typeof(TimestampConverter))]
        public long LastModified { get; set; }

        [JsonProperty("created_at")]
        [JsonConverter(typeof(TimestampConverter))]
        public long CreatedAt { get; set; }

        [JsonProperty("is_deleted")] public bool IsDeleted { get; set; }

        [JsonProperty("created_by")] public UserId CreatedBy { get; set; }
    }

    public abstract class RmpAssetBase
    {
        public event EventHandler onAssetUpdated;
        public event EventHandler onAssetDeleted;

        public abstract string ID { get; set; }

        public string name { get; set; }
        public UserId created_by { get; set; }
        [JsonConverter(typeof(TimestampConverter))] public long last_modified { get; set; }

        [JsonProperty("is_deleted")] public bool is_deleted { get; protected set; }

        [JsonConverter(typeof(TimestampConverter))] public long created_at { get; set; }

        [JsonProperty("team_id")] public TeamId team_id { get; set; }
        public string operation { get; set; }

        public long localSyncTimestamp { get; set; } = 0;

        /// <summary>
        /// Raises onAssetDeleted only when the flag actually changes, so setting the same value
        /// again is silent.
        /// </summary>
        public void SetDeleted(bool isDeleted)
        {
            if (isDeleted == is_deleted) return;
            is_deleted = isDeleted;
            onAssetDeleted?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseOnAssetUpdated()
        {
            onAssetUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
    
    public abstract class RmpSceneAssetBase: RmpAssetBase
    {
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public AssetId asset_id { get; set; }
        
        /// <summary>
        /// Reading ID throws NullReferenceException while asset_id is null; writing it wraps the
        /// string through AssetId.FromString, which rejects blank input.
        /// </summary>
        public override string ID { get => asset_id.Value; set => asset_id = AssetId.FromString(value); }
    }

    public abstract class RmpAssetBase<T> : RmpAssetBase, IUpdateableAsset<T> where T : RmpAssetBase
    {
        protected abstract void UpdateFromImpl(T value);

        public void UpdateFrom(T value)
        {
            name = value.name;
            last_modified = value.last_modified;
            created_by = value.created_by;
            created_at = value.created_at;
            team_id = value.team_id;
            localSyncTimestamp = value.localSyncTimestamp;
            // Routed through SetDeleted so a delete-state change raises its own event before the
            // update event below.
            SetDeleted(value.is_deleted);
            UpdateFromImpl(value);
            RaiseOnAssetUpdated();
        }
    }
    #endregion
}
