using System;
using System.Collections.Generic;
using Entities;
using Entities.Connection;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Scene
{
    public class SceneData
    {
        public List<RmpAsset> sceneAssets { get; } = new List<RmpAsset>();
        public List<RmpTexture> sceneTextures { get; } = new List<RmpTexture>();
        public List<RmpAssetGroup> sceneAssetGroups { get; } = new List<RmpAssetGroup>();

        /// <summary>
        /// AsReadOnly wraps the live list without copying, so later changes to sceneAssets show
        /// through. The same holds for the two getters below.
        /// </summary>
        public IReadOnlyList<RmpAsset> GetAllSceneAssets() => sceneAssets.AsReadOnly();
        public IReadOnlyList<RmpAssetGroup> GetAllSceneAssetGroups() => sceneAssetGroups.AsReadOnly();
        public IReadOnlyList<RmpTexture> GetAllSceneTextureAssets() => sceneTextures.AsReadOnly();
        /// <summary>
        /// FindAll builds a new list, so this result is a snapshot: assets added or flagged deleted
        /// later do not show up in it.
        /// </summary>
        public IReadOnlyList<RmpAsset> GetNonDeletedSceneAssets() =>
            sceneAssets.FindAll(x => !x.is_deleted).AsReadOnly();

        /// <summary>
        /// Returns null when no asset matches, and only the first match if an id appears twice.
        /// </summary>
        public RmpAsset GetSceneAsset(AssetId assetId) => sceneAssets.Find(x => x.asset_id == assetId);
    }

    public class SceneAssetModification
    {
        /// <summary>
        /// Modification identifier
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// Timestamp added when the change was added.
        /// It is updated every time a change is added to SceneToSave on the client
        /// </summary>
        public long timestamp { get; }
        public int Index { get; }

        /// <summary>
        /// Timestamp retrieved from Scene Cache over at Content Server when the change was synced.
        /// SyncTimestamp may be different from Timestamp if a change of the same asset has been added
        /// while change was being uploaded
        /// </summary>
        public long syncTimestamp { get; set; }

        public SerializedPropertyChange propertyChange { get; }

        /// <summary>
        /// Gets a fresh Guid id and starts with syncTimestamp 0 until a sync sets it.
        /// </summary>
        public SceneAssetModification(long timestamp, int index, SerializedPropertyChange propertyChange)
            : this(Guid.NewGuid().ToString(), timestamp, index, 0, propertyChange)
        {
        }

        public SceneAssetModification(string id, long timestamp, int index, long syncTimestamp,
            SerializedPropertyChange propertyChange)
        {
            this.id = id;
            this.timestamp = timestamp;
            this.Index = index;
            this.propertyChange = propertyChange;
            this.syncTimestamp = syncTimestamp;
        }
    }

    public class AssetModificationSyncingStatus
    {
        /// <summary>
        /// Modification identifier
        /// </summary>
        public string Id { get; }
        
        public SyncingStatus SyncingStatus { get; }
        
        /// <summary>
        /// Timestamp retrieved from Scene Cache over at Content Server when the change was synced.
        /// </summary>
        public long SyncTimestamp { get; }

        public AssetModificationSyncingStatus(string id, SyncingStatus syncingStatus, long syncTimestamp)
        {
            Id = id;
            SyncingStatus = syncingStatus;
            SyncTimestamp = syncTimestamp;
        }
    }

    public class SceneAssetModifications
    {
        public long lastSyncTimestamp { get; set; }
        public List<SceneAssetModification> assetChanges { get; set; } = new List<SceneAssetModification>();
    }

    public class SceneAssetSyncedModifications
    {
        public long lastSyncTimestamp { get; }
        public List<SceneAssetModification> assetChanges { get; }

        public SceneAssetSyncedModifications(long lastSyncTimestamp,
            List<SceneAssetModification> assetChanges = null)
        {
            this.lastSyncTimestamp = lastSyncTimestamp;
            // A null argument becomes an empty list, so callers can iterate without a null check.
            // A list that is passed in is kept as is, so later edits to it by the caller show
            // here.
            this.assetChanges = assetChanges ?? new List<SceneAssetModification>();
        }
    }

    public class SceneAssetEventArgs
    {
        public SceneElement sceneElement { get; }
        public RmpAsset asset { get; }

        public SceneAssetEventArgs(SceneElement sceneElement, RmpAsset asset)
        {
            this.sceneElement = sceneElement;
            this.asset = asset;
        }
    }
}
