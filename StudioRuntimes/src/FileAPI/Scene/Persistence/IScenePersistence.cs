/*
 * Declares the asynchronous contract for one scene's stored content: loading the scene and its
 * assets, creating and deleting assets, asset groups, folders and textures, and recording
 * per-asset property changes with timestamps for syncing. Timestamps are long values, and the
 * parameter name timestampInMilliseconds gives the unit for the calls that use it.
 * SyncSceneAssetModifications returns a SceneAssetSyncedModifications, which is the type the first
 * AddSceneAssetModifications overload takes as its online changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Animation.ClipPlayer;
using EntityTypes.Folders;
using EntityTypes.Texture;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.Syncing;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    /// <summary>
    /// Store of one scene's assets, asset groups, textures and property-change history (local
    /// SQLite or the backend).
    /// </summary>
    public interface IScenePersistence : IDisposable
    {
        Task<SceneData> LoadSceneData(TeamId teamId, ProjectId projectId, SceneId sceneId);
        /// <summary>
        /// Generic form of the Type-taking overload below; T must be a class, and progress is
        /// optional and defaults to null.
        /// </summary>
        Task<T> LoadSceneAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null) where T : class;
        /// <summary>
        /// Overload for callers that know the asset type only at run time; it returns object, which
        /// the caller casts.
        /// </summary>
        Task<object> LoadSceneAsset(Type type, TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null);
        Task<byte[]> ReadAssetFileBytes(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId);
        /// <summary>
        /// Takes both the element to store and its RmpAsset record, and returns an RmpAsset; the
        /// progress callback defaults to null.
        /// </summary>
        Task<RmpAsset> CreateSceneAsset<T>(T sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId, FolderId folderId, RmpAsset rmpAsset, IProgress<float> progressCallback = null) where T : class;
        /// <summary>
        /// Group variant for a ClipGroup: the group's own asset record goes in with its dependency
        /// records in rmpDependencies, under a caller-chosen groupId string.
        /// </summary>
        Task<RmpAssetGroup> CreateSceneAssetGroupAssets(ClipGroup sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, FolderId folderId, RmpAsset rmpAsset, List<RmpAsset> rmpDependencies, IProgress<float> progressCallback = null);
        /// <summary>
        /// Builds a group from asset ids that already exist, with lastModified supplied by the
        /// caller.
        /// </summary>
        Task<RmpAssetGroup> CreateSceneAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, string name, AssetId[] assetIds, long lastModified);
        Task<RmpAsset> CreateFolderAsset(RmpAsset folderRmpAsset, string folderName, string folderPath, FolderCategory folderCategory);
        Task DeleteAsset(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAsset rmpAsset);
        Task DeleteAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAssetGroup rmpAssetGroup);
        Task UpdateRmpAsset(RmpAsset rmpAsset);
        Task UpdateRmpAssetGroup(RmpAssetGroup rmpAssetGroup);
        Task UpdateRmpTexture(RmpTexture rmpTexture);
        /// <summary>
        /// The mark calls take lastModified from the caller; for MarkRmpAssetsUpdated one value
        /// covers every asset in the list.
        /// </summary>
        Task MarkRmpAssetAsDeleted(RmpAsset rmpAsset, long lastModified);
        Task MarkRmpAssetsUpdated(List<RmpAsset> rmpAssets, long lastModified);
        Task MarkTextureAssetDeleted(TeamId teamId, RmpTexture rmpTexture, long lastModified);

        /// <summary>
        /// Textures arrive as a nested list and a flat list of RmpTexture records comes back, tied
        /// to the asset through parentRmp.
        /// </summary>
        Task<List<RmpTexture>> CreateSceneAssetRmpTextures(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, RmpAsset parentRmp, List<List<Texture>> materialComponentTextures);
        /// <summary>
        /// Looks texture bytes up by asset id, texture id, name and an md5 string.
        /// </summary>
        Task<byte[]> LoadTextureData(AssetId assetId, string textureId, string name, string md5);
        Task<RmpTexture> CreateRmpTextureEntryFromRecord(RmpTexture rmpTexture, string localPathToFile);

        /// <summary>
        /// Scene-wide: takes lastSynced but no AssetId, unlike the three per-asset loads below.
        /// </summary>
        Task<SceneAssetModifications> LoadAllApplicablePropertyChanges(TeamId teamId, ProjectId projectId, SceneId sceneId, long lastSynced);
        Task<SceneAssetModifications> LoadInProgressSceneAssetsModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId);
        Task<SceneAssetModifications> LoadPendingSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId);
        /// <summary>
        /// The only per-asset load filtered by a timestamp; the in-progress and pending loads take
        /// none.
        /// </summary>
        Task<SceneAssetModifications> LoadSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, long lastSyncTimestamp);
        /// <summary>
        /// Three overloads: this one takes local and server sync timestamps with the pending local
        /// and online sets; the next takes one asset's change list, and the last takes many assets'
        /// changes under one timestamp.
        /// </summary>
        Task AddSceneAssetModifications(RmpAsset rmpAsset, long localSyncTimestamp, long serverSyncTimestamp, SceneAssetModifications pendingLocalAssetModifications, SceneAssetSyncedModifications onlineModifications);
        Task AddSceneAssetModifications(RmpAsset rmpAsset, List<SceneAssetModification> sceneAssetModifications, long timestampInMilliseconds);
        Task AddSceneAssetModifications(List<AssetModifications> assetsModifications, long timestampInMilliseconds);
        /// <summary>
        /// Sends one asset's changes together with the last synced timestamp and returns the online
        /// set.
        /// </summary>
        Task<SceneAssetSyncedModifications> SyncSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<SceneAssetModification> sceneAssetModifications, long lastSyncedTimestamp);
        /// <summary>
        /// Records syncTimestamp against the listed changes of one asset.
        /// </summary>
        Task UpdateSyncTimestamp(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<SceneAssetModification> assetModifications, long syncTimestamp);
        /// <summary>
        /// Sets statuses for many changes in one call.
        /// </summary>
        Task UpdateSceneAssetsModificationsStatuses(IEnumerable<AssetModificationSyncingStatus> items);

        /// <summary>
        /// This call and the next three take no team, project or scene ids, unlike most of the
        /// interface.
        /// </summary>
        Task<bool> HasLocalData();
        Task<bool> IsSynced();
        Task SetSyncTimestamp(long timestamp);
        Task<List<RmpSceneAssetBase>> SceneSyncing_LoadLocalModifiedSceneAssets();
        /// <summary>
        /// Id-scoped counterpart of the load above, returning SyncingSceneItem entries instead of
        /// RmpSceneAssetBase records.
        /// </summary>
        Task<List<SyncingSceneItem>> GetModifiedSceneAssets(TeamId teamId, ProjectId projectId, SceneId sceneId);
    }
}
