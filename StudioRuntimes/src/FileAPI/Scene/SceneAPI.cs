/*
 * Loads a scene's stored assets into a World and keeps the scene's asset, asset-group and texture
 * records in step with a persistence layer. LoadWorld fetches the scene data once and drops
 * deleted records. It then splits the rest by type, loads hierarchy roots, takes, actions and
 * grouped clips concurrently into one shared map, and finally points textures at local library
 * copies. The create, update and delete methods write through IScenePersistence, then update the
 * cached SceneData lists and raise added or deleted events, and many raise a sync request unless
 * told not to. Several of these paths read the cached SceneData, so LoadSceneData must have run
 * first, and an async lock serialises deletes and modification marks.
 */
#nullable enable
using Entities;
using Entities.Abstractions.Helper;
using Entities.Abstractions.Helper.IO;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Components.Material;
using Entities.Connection;
using Entities.Enumerators;
using Entities.Persistence;
using MessagePack;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.Syncing;
using StudioRuntimes.Syncing.Pair;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EntityTypes;
using Entities.Animation.Actions.LiveActions;
using Entities.Helper;
using Entities.Persistence.Serializer;
using Entities.Persistence.Texture;
using EntityTypes.Folders;
using EntityTypes.Texture;
using Type = System.Type;
using StudioRuntimes.FileAPI.Scene.Persistence;
using System.Collections;
using Jalvorix.Configuration;

namespace StudioRuntimes.FileAPI.Scene
{
	public class SceneAPI : ProgressionAPI, IDisposable
	{
		
        /// <summary>
        /// Result of LoadWorld: the built world, a map from each loaded asset record to its scene
        /// element (folders map to null), and a map from each clip-group asset to the asset group
        /// that lists it (null when no group lists it).
        /// </summary>
        public class LoadedSceneData
        {
	        public World world { get; internal set; }
            public Dictionary<RmpAsset, ISceneElement> assetToSceneElement { get; internal set; } = new();
            public Dictionary<RmpAsset, RmpAssetGroup> clipGroupAssetIdToRmpAssetGroup { get; internal set; } = new();
        }
		
        private readonly ILogger _logger;
        private readonly IScenePersistence _scenePersistence;
        private readonly LocalTextureLibrary _localTextureLibrary;
        /// <summary>
        /// Makes LoadWorld use LazyLoadWorldTakes instead of LoadWorldTakes; the false here is
        /// replaced in the constructor by the "Experimental.UseLazyLoad" setting, which itself
        /// defaults to false.
        /// </summary>
        private readonly bool _useLazyLoad = false;

        /// <summary>
        /// Stamped into created_by by GetSceneElementsRmpAsset; stays null until SetUserId is
        /// called.
        /// </summary>
        private UserId? _userId;
        /// <summary>
        /// Cache filled once by LoadSceneData; the create and texture-delete paths read and append
        /// to its lists and dereference it without loading it themselves.
        /// </summary>
        private SceneData? _sceneData;

		/// <summary>
		/// Raised after a successful change unless the caller passes raiseSync false; carries the
		/// team, project and scene of the changed record.
		/// </summary>
		public event EventHandler<RaiseSyncEventArgs>? onSyncRequested;
        public event EventHandler<SceneAssetEventArgs>? onSceneAssetAdded;
        public event EventHandler<RmpAsset>? onSceneAssetDeleted;
        public event EventHandler<RmpAssetGroup>? onSceneAssetGroupAdded;
        public event EventHandler<AssetId>? onSceneAssetGroupDeleted;
        public event EventHandler? RemoteChangesDetected;

        public TeamId TeamId { get; }
        public ProjectId ProjectId { get; }
        public SceneId SceneId { get; }

        /// <summary>
        /// Held by DeleteSceneAsset and by the mark-updated step of AddSceneAssetModifications, and
        /// handed out through Lock.
        /// </summary>
        private readonly AsyncLock _asyncLock = new ();
        
        public SceneAPI(ILogger logger, TeamId teamId, ProjectId projectId, SceneId sceneId, IScenePersistence scenePersistence, LocalTextureLibrary localTextureLibrary)
        {
            _logger = logger.ForContext<SceneAPI>();
            TeamId = teamId;
            ProjectId = projectId;
            SceneId = sceneId;
            _scenePersistence = scenePersistence;
            _localTextureLibrary = localTextureLibrary;
            _useLazyLoad = SettingsManager.Current.GetValue("Experimental.UseLazyLoad", false);

        }

        /// <summary>
        /// The persistence passed to the constructor is disposed here, so this instance owns it
        /// from construction.
        /// </summary>
        public void Dispose() => _scenePersistence.Dispose();

        public void RaiseRemoteChangesDetected() => RemoteChangesDetected?.Invoke(this, EventArgs.Empty);

        internal void SetUserId(UserId userId)
        {
            _userId = userId;
        }

        internal async Task<LoadedSceneData> LoadWorld(IProgress<float>? progress)
        {
            LoadedSceneData result = new ();
            World sceneWorld = new World();
            
            //Local sync setup
            var overallProgress = 0.01f;
            // Progress starts at 0.01 and reaches 0.03 once scene data is loaded; the loaders then
            // report their own ranges (hierarchy from 0.2, actions from 0.3, takes from 0.4, clip
            // groups from 0.5 to about 0.8), and because they run together the reported values may
            // arrive out of order.
            progress?.Report(overallProgress);
            await LoadSceneData(TeamId, ProjectId, SceneId);
            progress?.Report(overallProgress += 0.02f);
            // Deleted records are dropped before anything is loaded.
            var nonDeletedAssets = _sceneData.sceneAssets.FindAll(x => !x.is_deleted);
            // Assets listed by non-deleted asset groups are pulled out and subtracted from the
            // main list, so they are loaded only through LoadWorldClipGroups and never as
            // standalone takes or roots.
            var filteredGroupAssets = IsolateRmpAssetsInAssetGroupsFromAssetList(_sceneData.sceneAssetGroups, nonDeletedAssets);
            nonDeletedAssets = nonDeletedAssets.Except(filteredGroupAssets).ToList();
            // All four loaders add to this one map while running concurrently, hence the
            // concurrent dictionary; Add through IDictionary throws if the same record arrives
            // twice.
            var assetToSceneElement = new ConcurrentDictionary<RmpAsset, ISceneElement>();

            // Folders have no loadable content; this step only records them in the map with a null
            // element, synchronously, before the async loaders start.
            LoadSceneFolders(
                nonDeletedAssets.FindAll(a => a.AssetType == RmpAssetType.Folder),
                ProjectId,
                assetToSceneElement,
                progress);

            // Hierarchy accepts any type whose flag is contained in RmpAssetType.Hierarchy, while
            // the other loaders match one type exactly.
            var loadWorldHierarchyTask = LoadWorldHierarchy(
                sceneWorld,
                nonDeletedAssets.FindAll(a => RmpAssetType.Hierarchy.HasFlag(a.AssetType)),
                assetToSceneElement,
                progress);

            // The lazy path builds placeholder clips from the head of each take file and leaves
            // full loading to a callback stored in each clip.
            var loadTakesTask = _useLazyLoad
                ? LazyLoadWorldTakes(sceneWorld,
                    nonDeletedAssets.FindAll(a => a.AssetType == RmpAssetType.Take), 
                    assetToSceneElement, progress)
                : LoadWorldTakes(
                    sceneWorld,
                    nonDeletedAssets.FindAll(a => a.AssetType == RmpAssetType.Take), assetToSceneElement, progress);

            var loadActionTasks = LoadWorldActions(
                sceneWorld,
                nonDeletedAssets.FindAll(a => a.AssetType == RmpAssetType.Action),
                assetToSceneElement,
                progress);
            
            var loadWorldClipGroupTasks = LoadWorldClipGroups(
                sceneWorld,
                _sceneData.sceneAssetGroups,
                filteredGroupAssets,
                result.clipGroupAssetIdToRmpAssetGroup,
                assetToSceneElement,
                progress);

            // Every loader must finish before the map is copied and textures are patched; if any
            // loader throws, WhenAll rethrows and no result is returned.
            await Task.WhenAll(loadWorldHierarchyTask, loadTakesTask, loadActionTasks, loadWorldClipGroupTasks);
            result.assetToSceneElement = assetToSceneElement.ToDictionary(x => x.Key, x => x.Value);
            
            //replace all textures with path to local version
            UpdateToLocalTextures(sceneWorld);
            
            // Runs only after every root, clip and action is in the world and its textures point
            // at local files.
            sceneWorld.OnDeserialize();
            result.world = sceneWorld;
            
            return result;
        }

        /// <summary>
        /// Walks every entity under every root and points each material texture at its local
        /// library copy when the library knows its md5; textures without a local copy keep their
        /// stored path.
        /// </summary>
        private void UpdateToLocalTextures(World sceneWorld)
        {
	        //replace all textures with path to local version
            for (int i = 0; i < sceneWorld.RootEntities.Count; i++)
            {
                Entity rootEntity = sceneWorld.RootEntities[i];

                using var enumerator = new AllEntitiesInHierarchyEnumerable(rootEntity).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var v = enumerator.Current;
                    // GetComponents can return null, so the count is checked with the
                    // null-conditional operator before looping.
                    var matComps = v.GetComponents<MaterialComponent>();
                    if (matComps?.Count > 0)
                    {
	                    foreach (var materialComponent in matComps)
	                    {
		                    UpdateTexturesToLocal(materialComponent);
	                    }
                    }
                }
            }
        }
        
        /// <summary>
        /// Loads only on the first call; later calls return the cached data even if different ids
        /// are passed.
        /// </summary>
        internal async Task<SceneData> LoadSceneData(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            return _sceneData ??= await _scenePersistence.LoadSceneData(teamId, projectId, sceneId);
        }

        /// <summary>
        /// Selects records never synced (localSyncTimestamp 0, marked PendingUpload) or changed
        /// since their last sync (marked PendingDownload). Example: localSyncTimestamp 100 and
        /// last_modified 150 gives PendingDownload; localSyncTimestamp 0 gives PendingUpload
        /// whatever last_modified is. Deleted records are not filtered out, and the work runs
        /// synchronously inside Task.FromResult.
        /// </summary>
        internal static Task<List<SyncingSceneItem>> GetModifiedSceneAssets(SceneData sceneData)
        {
            if (sceneData is null) throw new ArgumentNullException(nameof(sceneData));

            //Load all scene assets that have their last_modified timestamp > last sync timestamp
            return Task.FromResult(
                sceneData.sceneAssets.FindAll(
                        rmpAsset => rmpAsset.localSyncTimestamp == 0 ||
                                    rmpAsset.last_modified > rmpAsset.localSyncTimestamp).Select(
                        rmpAsset => new SyncingSceneItem(
                            rmpAsset,
                            SyncItemStatus.Pending,
                            rmpAsset.localSyncTimestamp == 0 ? SyncPairStatus.PendingUpload : SyncPairStatus.PendingDownload))
                    .ToList());
        }

        /// <summary>
        /// Builds a fresh record with a new asset id and the current time, then creates it through
        /// the type-dispatching overload.
        /// </summary>
        internal Task<RmpAsset> CreateSceneAsset<T>(T sceneAsset, FolderId folderId, RmpAssetType assetType, bool raiseSync = true, RmpAssetSubType assetSubType = RmpAssetSubType.Object, IProgress<float>? progressCallback = null) where T : ISceneElement
        {
            RmpAsset rmpAsset = GetSceneElementsRmpAsset(sceneAsset, folderId, assetType, assetSubType);
            return CreateSceneAsset(rmpAsset, sceneAsset, folderId, raiseSync, progressCallback);
        }
        
        /// <summary>
        /// One record is built per clip in the group (type Take, empty folder) plus one for the
        /// group itself, and all go to persistence in a single call. The returned group.assets is
        /// read as the clips in GetClips order followed by the clip-group record last: three clips
        /// give four entries, indices 0 to 2 for the clips and index 3 for the group. _sceneData
        /// must already be loaded.
        /// </summary>
        internal async Task<RmpAssetGroup> CreateSceneClipGroupAssets(ClipGroup sceneAsset, string groupId, FolderId folderId, RmpAssetType assetType, bool raiseSync = true, RmpAssetSubType assetSubType = RmpAssetSubType.Object, IProgress<float>? progressCallback = null)
        {
            //Assumes that the AssetGroup exists with RmpAssetGroup.asset_ids array empty

            List<RmpAsset> rmpAssets = new ();
            foreach (AnimationClip c in sceneAsset.GetClips())
            {
                rmpAssets.Add(GetSceneElementsRmpAsset(c, FolderId.EmptyFolderId, RmpAssetType.Take, RmpAssetSubType.Object));
            }

            //Create the clip-group rmp asset
            RmpAsset rmpAssetClipGroup = GetSceneElementsRmpAsset(sceneAsset, folderId, assetType, assetSubType);
            // The group is flagged as syncing for the upload and cleared once the server records
            // have been copied back.
            sceneAsset.SetIsSyncing(true);
            //Upload scene element and create rmp records
            RmpAssetGroup group = await _scenePersistence.CreateSceneAssetGroupAssets(sceneAsset, TeamId, ProjectId, SceneId, groupId, folderId, rmpAssetClipGroup, rmpAssets, progressCallback);
            //update the local rmpAssets with the newly created records from the server
            //as they have a new timestamp and asset_id
            for (int i = 0; i < group.assets.Count-1; i++)
                rmpAssets[i].UpdateFrom(group.assets[i]);
            // ^1 is the last entry, the clip-group record, whose returned id and timestamp replace
            // the local ones.
            rmpAssetClipGroup.UpdateFrom(group.assets[^1]);
            
            sceneAsset.SetSyncingComplete();
            // Every returned record, clips and group alike, joins the cached asset list, and the
            // group joins the cached group list.
            _sceneData!.sceneAssets.AddRange(group.assets);
            _sceneData.sceneAssetGroups.Add(group);
            
            //Raise asset created of all clips, which they belong to and then the clip-group itself
            for (int i = 0; i < rmpAssets.Count; i++)
            {
                // Each clip is paired with its returned record by index, so the events assume
                // GetClips yields the clips in the same order as when the records were built.
                onSceneAssetAdded?.Invoke(this, new SceneAssetEventArgs(sceneAsset.GetClips()[i],
                    group.assets[i]));
            }
            // The group's own event comes last, after all its clips.
            onSceneAssetAdded?.Invoke(this, new SceneAssetEventArgs(sceneAsset, rmpAssetClipGroup));
            
            
            if (raiseSync) 
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(TeamId, ProjectId, SceneId));

            return group;
        }
        

        /// <summary>
        /// Dispatches on the runtime type in this order: Entity, BaseClip, BaseLiveAction,
        /// ClipGroup; the first match wins and any other type throws NotSupportedException.
        /// </summary>
        internal async Task<RmpAsset> CreateSceneAsset<T>(RmpAsset rmpAsset, T sceneAsset, FolderId folderId, bool raiseSync = true, IProgress<float>? progressCallback = null) where T : ISceneElement
        {
	        // For an entity, texture records are created first, and only when raiseSync is set;
	        // CreateTexturesFromMaterial rewrites the material textures in place, so the entity
	        // handed to persistence afterwards already carries the library paths, texture ids and
	        // md5s.
	        if (sceneAsset is Entity entity)
	        {
		        //If syncing then create textures
		        if (raiseSync)
			        await CreateSceneTextureAssetsInternal(rmpAsset, entity);

		        return await CreateSceneAssetInternal(rmpAsset, entity, folderId, raiseSync, progressCallback);
	        }
	        if (sceneAsset is BaseClip clip)
	        {
		        return await CreateSceneAssetInternal(rmpAsset, clip, folderId, raiseSync, progressCallback);
            }
	        if (sceneAsset is BaseLiveAction liveAction)
	        {
		        return await CreateSceneAssetInternal(rmpAsset, liveAction, folderId, raiseSync, progressCallback);

	        }
	        if (sceneAsset is ClipGroup clipGroup)
	        {
		        return await CreateSceneAssetInternal(rmpAsset, clipGroup, folderId, raiseSync, progressCallback);
	        }
	        throw new NotSupportedException($"SceneElement explicitly type not recognized. Type:{sceneAsset.GetType()}");
        }

        /// <summary>
        /// Collects one texture list per material that has textures, across the whole hierarchy
        /// under the entity, then creates all their records in one persistence call and appends the
        /// results to the cached texture list. Entities with no material components and materials
        /// with a null or empty texture map are skipped.
        /// </summary>
        private async Task CreateSceneTextureAssetsInternal(RmpAsset entityRmpAsset, Entity targetEntity)
        {
            var textures = new List<List<Texture>>();
            IEnumerable<Entity> entities = new AllEntitiesInHierarchyEnumerable(targetEntity);
            foreach (Entity entity in entities)
            {
                List<MaterialComponent> materialComponents = entity.GetComponents<MaterialComponent>();
                if (materialComponents is null)
                    continue;

                foreach (MaterialComponent materialComponent in materialComponents)
                {
                    if (materialComponent.textures is null || materialComponent.textures.Count == 0)
                        continue;

                    textures.Add(CreateTexturesFromMaterial(_localTextureLibrary, materialComponent, entityRmpAsset.team_id,entityRmpAsset.project_id,entityRmpAsset.scene_id,entityRmpAsset.asset_id));
                }
            }

            _sceneData!.sceneTextures.AddRange(await _scenePersistence.CreateSceneAssetRmpTextures(entityRmpAsset.team_id,entityRmpAsset.project_id,entityRmpAsset.scene_id, entityRmpAsset.asset_id, entityRmpAsset, textures));
        }

        /// <summary>
        /// Validates the record, reuses the library file if one with the same md5 is already there,
        /// otherwise writes the bytes to a temp file and adds it to the library, then stores the
        /// record against the local path.
        /// </summary>
        internal async Task CreateTexture(RmpTexture assetToCreate, byte[] textureData, IProgress<float>? progressCallback = null)
        {
	        progressCallback?.Report(0.1f);
	        if(assetToCreate is null)
		        throw new ArgumentNullException(nameof(assetToCreate));
	        if(string.IsNullOrWhiteSpace(assetToCreate.md5 ))
		        throw new ArgumentException("md5 is empty or null");
	        if(string.IsNullOrWhiteSpace(assetToCreate.texture_id ))
		        throw new ArgumentException("texture_id is empty or null");
	        if(string.IsNullOrWhiteSpace(assetToCreate.name ))
		        throw new ArgumentException("No filename in texture asset");
	        var localFilePath = _localTextureLibrary.GetLocalTexturePath(assetToCreate.md5);

	        if (string.IsNullOrWhiteSpace(localFilePath))
	        {
		        // Path.GetFileName keeps only the last path segment, so "a/b/tex.png" becomes
		        // "tex.png"; "." and ".." are rejected so the combined path names a file inside
		        // the temp folder.
		        string fileName = Path.GetFileName(assetToCreate.name!);
		        if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
			        throw new ArgumentException("Invalid filename in texture asset");
		        localFilePath = Path.Combine(Path.GetTempPath(), fileName);
		        IOHelper.WriteAllBytes(localFilePath, textureData);
		        // The library returns the path it now uses, which replaces the temp path.
		        localFilePath = _localTextureLibrary.AddTextureFileToLibrary(localFilePath, true, true);
	        }
	        
	        progressCallback?.Report(0.3f);
	        
	        // Setting localSyncTimestamp equal to last_modified marks the record as synced up to
	        // its own last change.
	        assetToCreate.localSyncTimestamp = assetToCreate.last_modified;
	        RmpTexture newAsset = await _scenePersistence.CreateRmpTextureEntryFromRecord(assetToCreate, localFilePath);
	        _sceneData!.sceneTextures.Add(newAsset);
	        progressCallback?.Report(1f);
        }

        /// <summary>
        /// Requires loaded scene data and an asset id not yet in the cache; a duplicate id throws
        /// before anything is uploaded.
        /// </summary>
        private async Task<RmpAsset> CreateSceneAssetInternal<T>(RmpAsset rmpAsset, T sceneAsset, FolderId folderId, bool raiseSync, IProgress<float>? progressCallback = null) where T : SceneElement
        {
            if (_sceneData is null) throw new InvalidOperationException("Scene data not loaded.");

            if (_sceneData!.sceneAssets.Any(x => x.asset_id == rmpAsset.asset_id))
                throw new InvalidOperationException($"Asset with Id: {rmpAsset.asset_id}, already exists");

			// The syncing flag spans the upload and is cleared only after the caller's record has
			// been updated.
			sceneAsset.SetIsSyncing(true);
            RmpAsset newRmpAsset =
                await _scenePersistence.CreateSceneAsset(sceneAsset, rmpAsset.team_id, rmpAsset.project_id, rmpAsset.scene_id,
                    folderId, rmpAsset, progressCallback);
            
            // The caller's record takes the values returned by persistence, while the returned
            // object itself is what goes into the cache, the event and the return value.
            rmpAsset.UpdateFrom(newRmpAsset);
            sceneAsset.SetSyncingComplete();
            
            _sceneData!.sceneAssets.Add(newRmpAsset);
            
            onSceneAssetAdded?.Invoke(this, new SceneAssetEventArgs(sceneAsset, newRmpAsset));
            if (raiseSync) 
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(rmpAsset.team_id,rmpAsset.project_id,rmpAsset.scene_id));
            
            return newRmpAsset;
        }

        /// <summary>
        /// Soft delete: the record is flagged and timestamped, not removed from the cache.
        /// </summary>
        internal async Task<bool> DeleteSceneAsset(RmpAsset sceneAsset, long? timestamp = null, bool raiseSync = true)
        {
            if (sceneAsset is null) throw new ArgumentNullException(nameof(sceneAsset));

            try
            {
                using (await Lock())
                {
                    // A passed timestamp wins over the current Unix time.
                    long lastModified = timestamp ?? SyncingHelper.GetUnixNow();
                    // Persistence is written before the in-memory record, so a failed write leaves
                    // the record unchanged.
                    await _scenePersistence.MarkRmpAssetAsDeleted(sceneAsset, lastModified);
                    sceneAsset.SetDeleted(true);
                    sceneAsset.last_modified = lastModified;
                }

                // Events are raised after the lock is released.
                onSceneAssetDeleted?.Invoke(this, sceneAsset);
                if (raiseSync) 
                    onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(sceneAsset.team_id,sceneAsset.project_id,sceneAsset.scene_id));
            }
            catch (Exception e)
            {
                // Failures are logged with the persistence type name and rethrown, so true is
                // returned only on success.
                _logger.Error(e, "Failed to delete asset for: '{scenePersistence}'", _scenePersistence.GetType().Name);
                throw;
            }
            
            return true;
        }
        
        /// <summary>
        /// Optimistic soft delete: the group is flagged and timestamped in memory first, and both
        /// changes are rolled back if persistence throws. The group stays in the cached list.
        /// </summary>
        internal async Task DeleteSceneAssetGroup(RmpAssetGroup sceneAssetGroup, AssetId assetId, bool raiseSync)
        {
            if (sceneAssetGroup is null) throw new ArgumentNullException(nameof(sceneAssetGroup));
            
            long lastModified = sceneAssetGroup.last_modified;
            sceneAssetGroup.SetDeleted(true);
            sceneAssetGroup.last_modified = SyncingHelper.GetUnixNow();

            try
            {
                await _scenePersistence.UpdateRmpAssetGroup(sceneAssetGroup);

            }
            catch (Exception)
            {
                sceneAssetGroup.SetDeleted(false);
                sceneAssetGroup.last_modified = lastModified;
                
                _logger.Error("Failed to delete asset-group for: '{scenePersistence}'", _scenePersistence.GetType().Name);
                throw;
            }
            
            
            // A null assetId still deletes the group but raises no group-deleted event.
            if(assetId != null)
                onSceneAssetGroupDeleted?.Invoke(this, assetId);
            if (raiseSync) onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(sceneAssetGroup.team_id,sceneAssetGroup.project_id,sceneAssetGroup.scene_id));
        }
        
        /// <summary>
        /// Group ids must be unique in the cached list; a repeat throws before persistence is
        /// called.
        /// </summary>
        internal async Task<RmpAssetGroup> CreateSceneAssetGroup(string groupId, string name, AssetId[] assetIds,
            long timestamp, bool raiseSync = true)
        {
            if (_sceneData is null) throw new InvalidOperationException("Scene data not loaded.");
            
            //Ensure scene asset does not already exist
            if (_sceneData!.sceneAssetGroups.Any(x => x.group_id == groupId))
                throw new InvalidOperationException($"AssetGroup with Id: {groupId}, already exists");

            RmpAssetGroup newAssetGroup = await _scenePersistence.CreateSceneAssetGroup(TeamId,ProjectId,SceneId,  groupId, name, assetIds, timestamp);
            _sceneData!.sceneAssetGroups.Add(newAssetGroup);
            onSceneAssetGroupAdded?.Invoke(this, newAssetGroup);
            // Team comes from this instance while project and scene come from the returned group.
            if (raiseSync) onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(TeamId,newAssetGroup.project_id,newAssetGroup.scene_id));
            
            return newAssetGroup;
        }
        
		
		/// <summary>
		/// Folders have no scene element, so the added event carries null, matching how
		/// LoadSceneFolders maps folders; _sceneData must already be loaded.
		/// </summary>
		public async Task<RmpAsset> CreateFolderAsset(string folderName, string folderPath, FolderCategory folderCategory, RmpAsset folderRmpAsset, bool raiseSync)
		{
			// Create Folder for root assets sharing folderCategory at folderPath level
			RmpAsset newRmpAsset = await _scenePersistence.CreateFolderAsset(folderRmpAsset, folderName, folderPath, folderCategory);
			_sceneData!.sceneAssets.Add(newRmpAsset);
			onSceneAssetAdded?.Invoke(this, new SceneAssetEventArgs(null, newRmpAsset));
			if(raiseSync) onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(newRmpAsset.team_id, newRmpAsset.project_id, newRmpAsset.scene_id));
			return newRmpAsset;
		}
		
		
        /// <summary>
        /// Changes the record in memory first and restores folder and timestamp if persistence
        /// throws, so the record never keeps a move that was not stored.
        /// </summary>
        public async Task UpdateRmpAssetFolderId(RmpAsset rmpAsset, FolderId folderId, bool raiseSync = true)
        {
            
	        FolderId oldFolderId = rmpAsset.folder_id;
            long lastModified = rmpAsset.last_modified;
            
	        try
	        {
		        rmpAsset.folder_id = folderId;
		        rmpAsset.last_modified = SyncingHelper.GetUnixNow();

		        await _scenePersistence.UpdateRmpAsset(rmpAsset);
	        }
	        catch
	        {
		        rmpAsset.folder_id = oldFolderId;
		        rmpAsset.last_modified = lastModified;

		        throw;
	        }

	        if (raiseSync) onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(rmpAsset.team_id,rmpAsset.project_id,rmpAsset.scene_id,false, rmpAsset.asset_id));
        }
        
        /// <summary>
        /// Stores the record as the caller left it; no timestamp or rollback is handled here.
        /// </summary>
        public async Task UpdateRmpAsset(RmpAsset rmpAsset, bool raiseSync = true)
        {
            await _scenePersistence.UpdateRmpAsset(rmpAsset);
            if (raiseSync) onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(rmpAsset.team_id,rmpAsset.project_id,rmpAsset.scene_id,false, rmpAsset.asset_id));
        }

        public async Task UpdateRmpTexture(RmpTexture rmpTexture)
        {
            await _scenePersistence.UpdateRmpTexture(rmpTexture);
        }
        
        /// <summary>
        /// Direct pass-through with no event or sync request.
        /// </summary>
        public Task SceneSyncing_UpdateRmpAssetGroup(RmpAssetGroup rmpAssetGroup)
        {
            return _scenePersistence.UpdateRmpAssetGroup(rmpAssetGroup);
        }
        
        /// <summary>
        /// Each change gets the shared timestamp plus its index in the list, so changes made
        /// together keep their order: three changes at 1000 become (1000, 0), (1000, 1) and (1000,
        /// 2).
        /// </summary>
        public async Task AddSceneAssetModifications(List<Tuple<RmpAsset, SerializedPropertyChange>> changes, long timestampInMilliseconds, bool raiseSync = true)
        {
            //create the SceneAssetModification for each change
            //In one transaction
            //  1. add change for each asset (order the change after last for each asset)
            //  2. update the asset last_modified timestamp
	        List<AssetModifications> assetsModifications = changes.Select((t, idx) => new AssetModifications(t.Item1, new SceneAssetModification(timestampInMilliseconds, idx, t.Item2))).ToList();

            // Modifications are stored before the assets are marked updated, and only the mark
            // step runs under the lock.
            await _scenePersistence.AddSceneAssetModifications(assetsModifications, timestampInMilliseconds);
            // Distinct collapses repeats of the same record, so an asset with several changes is
            // marked and synced once.
            List<RmpAsset> updatedAssets =
	            assetsModifications.Select(x => x.Asset).Distinct().ToList();

            using (await Lock())
            {
	            await _scenePersistence.MarkRmpAssetsUpdated(updatedAssets, timestampInMilliseconds);                
            }

            // One sync request is raised per distinct asset, carrying its asset id.
            if (raiseSync && onSyncRequested is not null)
            {
	            foreach (RmpAsset rmpAsset in updatedAssets)
	            {
		            onSyncRequested.Invoke(this,
			            new RaiseSyncEventArgs(rmpAsset.team_id, rmpAsset.project_id, rmpAsset.scene_id, false,
				            rmpAsset.asset_id));
	            }
            }
        }
        
        /// <summary>
        /// Forwards one asset's local modifications and its last sync time to persistence for this
        /// scene; the result can be null.
        /// </summary>
        internal async Task<SceneAssetSyncedModifications?> SyncSceneAssetModifications(AssetId assetId, List<SceneAssetModification> sceneAssetModifications, long lastSynced)
        {
	        return await _scenePersistence.SyncSceneAssetModifications(TeamId,ProjectId,SceneId, assetId, sceneAssetModifications,
		        lastSynced);
        }

        internal Task<SceneAssetModifications> LoadPendingSceneAssetModifications(AssetId assetId)
        {
	        return _scenePersistence.LoadPendingSceneAssetModifications(TeamId,ProjectId,SceneId, assetId);
        }
        
        /// <summary>
        /// The lazy take loader passes -1 as lastSynced for each take.
        /// </summary>
        internal Task<SceneAssetModifications> LoadSceneAssetModifications(AssetId assetId, long lastSynced)
        {
	        return _scenePersistence.LoadSceneAssetModifications(TeamId,ProjectId,SceneId, assetId, lastSynced);
        }
        
        /// <summary>
        /// Loads the specified scene asset
        /// </summary>
        /// <param name="teamId">Team that owns scene</param>
        /// <param name="projectId">Project the scene is in</param>
        /// <param name="sceneId">Scene id</param>
        /// <param name="assetId">scene asset id</param>
        /// <param name="progress"></param>
        public Task<T?> LoadAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float>? progress = null) where T : class
        {
            return _scenePersistence.LoadSceneAsset<T>(teamId, projectId, sceneId, assetId, progress);
        }
        
        /// <summary>
        /// Loads the specified scene asset
        /// </summary>
        /// <param name="type">Type to cast loaded object to</param>
        /// <param name="teamId">Team that owns scene</param>
        /// <param name="projectId">Project the scene is in</param>
        /// <param name="sceneId">Scene id</param>
        /// <param name="assetId">scene asset id</param>
        /// <param name="progress"></param>
        public Task<object?> LoadAsset(Type type, TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float>? progress = null)
        {
	        return _scenePersistence.LoadSceneAsset(type, teamId, projectId, sceneId, assetId, progress);
        }


        /// <summary>
        /// Downloads run in parallel. Null results are kept as null entries, so the returned list
        /// always lines up index for index with sceneAssets.
        /// </summary>
        private async Task<List<T>> LoadAssets<T>(List<RmpAsset> sceneAssets, IProgress<float>? progress = null) where T : class
        {
            // Every download starts before any is awaited, and all share one progress reporter;
            // team and project come from this instance, the scene from each record.
            List<Task<T?>> downloadAssetTasks = new List<Task<T?>>();
            _logger.Information("Downloading {sceneAssetsCount} files for type {type}", sceneAssets.Count, typeof(T));

            foreach (RmpAsset sceneAsset in sceneAssets)
            {
                Task<T?> downloadAssetTask = LoadAsset<T>(TeamId, ProjectId, sceneAsset.scene_id, sceneAsset.asset_id, progress);
                downloadAssetTasks.Add(downloadAssetTask);
            }

            // If any download throws, WhenAll rethrows and no list is returned.
            await Task.WhenAll(downloadAssetTasks);

            List<T> assets = new List<T>();
            for (var i = 0; i < downloadAssetTasks.Count; i++)
            {
	            if (downloadAssetTasks[i].Result is null)
	            {
		            _logger.Error("{typeof(T)} is null for asset:{sceneAssetName} and type:{sceneAssetsType}", typeof(T), sceneAssets[i].name, sceneAssets[i].asset_type);
		            assets.Add(null!);
		            continue;
	            }
                assets.Add(downloadAssetTasks[i].Result!);
            }
            
            return assets;
        }

        /// <summary>
        /// For each loaded root: deserialise every entity under it, then the root transform, add
        /// the root to the world, and only then resolve dependencies, so resolution runs with this
        /// root already in the world but before later roots are added.
        /// </summary>
        private async Task LoadWorldHierarchy(World sceneWorld, List<RmpAsset> rootAssets, IDictionary<RmpAsset, ISceneElement> assetToSceneElement, IProgress<float>? progress = null)
        {
            var overallProgress = 0f;
            
            List<Entity> rootEntities = await LoadAssets<Entity>(rootAssets, progress);
            progress?.Report(overallProgress = 0.2f);

            for (var i = 0; i < rootEntities.Count; i++)
            {
                Entity sceneAssetRootEntity = rootEntities[i];
                if (sceneAssetRootEntity is null)
                    continue;

                // rootEntities[i] is paired with rootAssets[i]; failed downloads are skipped.
                assetToSceneElement.Add(rootAssets[i], sceneAssetRootEntity);

                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(sceneAssetRootEntity))
                {
                    entity.OnDeserialize();
                }
                sceneAssetRootEntity?.transform.OnDeserialize();

                sceneWorld.AddEntityAsRoot(sceneAssetRootEntity);

                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(sceneAssetRootEntity))
                {
                    entity.ResolveDependencies();
                }

                // Each root adds 0.1 divided by the root count, so with 4 roots progress goes 0.2,
                // 0.225, 0.25, 0.275, 0.3.
                progress?.Report(overallProgress += 0.1f/rootAssets.Count);
            }
        }

        /// <summary>
        /// Live actor clips are registered as live clips; any other clip goes to AddClipPlayer
        /// through an as-cast to AnimationClip.
        /// </summary>
        private async Task LoadWorldTakes(World sceneWorld, List<RmpAsset> takeAssets, IDictionary<RmpAsset, ISceneElement> assetIdToGuid, IProgress<float>? progress = null)
        {
            var overallProgress = 0.4f;
            
            List<BaseClip> takes = await LoadAssets<BaseClip>(takeAssets);
            for (var i = 0; i < takes.Count; i++)
            {
                var sceneTake = takes[i];
                if (sceneTake is null)
                    continue;
                // The same index pairing applies as for roots; a null take is skipped.
                assetIdToGuid.Add(takeAssets[i], sceneTake);
                
                BaseClip clip = sceneTake;

                if (clip is LiveActorClip liveClip)
                {
                    sceneWorld.AddLiveClip(liveClip);
                }
                else
                {
                    sceneWorld.AddClipPlayer(clip as AnimationClip);
                }
                
                progress?.Report(overallProgress += 0.2f/takeAssets.Count);
            }
        }
        
        /// <summary>
        /// Reads just enough of a take file to build a placeholder: after dropping the 4-byte
        /// prefix and unpacking, the payload must be a two-element array whose first element is a
        /// count. A count of zero means a live actor clip, deserialised fully from the rest; any
        /// other count builds a UiProxyClip holding that count and the callback for loading the
        /// full clip later.
        /// </summary>
        private BaseClip ProcessBuffer(ReadOnlyMemory<byte> buffer, Func<World, Task<BaseClip>> callback)
        {
	        //removes the first 4 bytes of the payload which is the version number
	        var msgpackArray = LZ4MessagePackDataSerializer.Unpickle(buffer.Slice(4).ToArray());

	        // At most four known properties are read: name, guid, playrange and clipMainTarget.
	        return ParseFirstNProperties(msgpackArray, 4);


	        BaseClip ParseFirstNProperties(byte[] data, int properties)
	        {
		        var reader = new MessagePackReader(data);
		        if (reader.ReadArrayHeader() != 2)
			        throw new InvalidOperationException("MsgPack not in the correct format");

		        int len = reader.ReadInt32();

		        if (len == 0) // conversion to the end result type - the generic type and the result type are the same
			        return MessagePackSerializer.Deserialize<LiveActorClip>(ref reader);


		        var clip = new UiProxyClip(len, callback);

		        int i = 0;
		        int mapHeaderLength = reader.ReadMapHeader();
		        //WRN: Changed the order of deserialisation to ensure thatt primitives are deserialised first
		        while (!reader.End && i < properties)
		        {
			        // Unknown keys have their value skipped and do not count toward the limit, so
			        // the loop ends once all four known keys are read or the data runs out.
			        string? key = reader.ReadString();

			        switch (key)
			        {
				        // primitives
				        case "name":
					        clip.name = reader.ReadString()!;
					        i++;
					        break;

				        case "guid":
					        clip.guid = Guid.Parse(reader.ReadString()!);
					        i++;
					        break;

				        // Stored as two one-element float arrays: [[1.5], [4.0]] gives a range
				        // from 1.5 to 4.0.
				        case "playrange":
					        if (reader.ReadArrayHeader() != 2)
						        throw new InvalidOperationException("MsgPack not in the correct format");

					        if (reader.ReadArrayHeader() != 1)
						        throw new InvalidOperationException("MsgPack not in the correct format");

					        var from = new TimeLong((double) reader.ReadSingle());

					        if (reader.ReadArrayHeader() != 1)
						        throw new InvalidOperationException("MsgPack not in the correct format");

					        var to = new TimeLong((double) reader.ReadSingle());

					        clip.playRange = new TimeRangeLong(from, to);
					        i++;
					        break;

				        // A one-entry map whose key is skipped and whose value is the target guid
				        // string.
				        case "clipMainTarget":
					        if (reader.ReadMapHeader() != 1)
						        throw new InvalidOperationException("MsgPack not in the correct format");

					        reader.Skip(); // key

					        clip.mainTarget.External_UpdateId(Guid.Parse(reader.ReadString()!));
					        i++;
					        break;
				        // we need to skipp them because we can't know, how many entities in an array there is.
				        // We could drive this from the parser, but we have decided not to
				        default:
					        reader.Skip();
					        continue;
			        }
		        }

		        return clip;
	        }
        }

        /// <summary>
        /// Takes are read one after another, not in parallel; each file becomes a placeholder clip
        /// holding the closure below, and only the placeholders are added to the world.
        /// </summary>
        private async Task LazyLoadWorldTakes(World sceneWorld, List<RmpAsset> takeAssets, IDictionary<RmpAsset, ISceneElement> assetIdToGuid, IProgress<float>? progress = null)
        {
			foreach (var takeAsset in takeAssets)
			{
				var buffer = await _scenePersistence.ReadAssetFileBytes(TeamId, ProjectId, takeAsset.scene_id, takeAsset.asset_id);
				// The callback loads the full take into the world it is given, adds it as a clip
				// player, applies the modifications loaded for the take and resolves dependencies
				// before returning the clip; the double cast throws if the loaded clip is not an
				// AnimationClip.
				var sceneTake = ProcessBuffer(buffer, async world =>
				{
					var clip = (AnimationClip) (object) await LoadAsset<BaseClip>(TeamId,ProjectId,takeAsset.scene_id, takeAsset.asset_id);

					clip.Deserialize(world);

					world.AddClipPlayer(clip);
					world.OnDeserialize();

					var assetChanges = await LoadSceneAssetModifications(takeAsset.asset_id,-1);
					if (assetChanges is not null)
					{
						foreach (SceneAssetModification assetChange in assetChanges.assetChanges)
						{
							world.ApplyChange(assetChange.propertyChange);
						}
					}

					world.ResolveWorldDependencies();

					return clip;
				});

				if (sceneTake is LiveActorClip liveClip)
				{
					sceneWorld.AddLiveClip(liveClip);
				}
				else
				{
					sceneWorld.AddClipPlayer(sceneTake as AnimationClip);
				}
			}
		}

        /// <summary>
        /// Same pattern as the other loaders: null downloads are skipped, the rest are mapped and
        /// added as live actions, adding 0.2 to progress across them from 0.3.
        /// </summary>
        private async Task LoadWorldActions(World sceneWorld, List<RmpAsset> actionAssets, IDictionary<RmpAsset, ISceneElement> assetIdToGuid, IProgress<float>? progress = null)
        {
            var overallProgress = 0.3f;
            
            List<BaseLiveAction> actions = await LoadAssets<BaseLiveAction>(actionAssets);
            
            for (var i = 0; i < actions.Count; i++)
            {
                BaseLiveAction action = actions[i];
                if (action is null)
                    continue;
                assetIdToGuid.Add(actionAssets[i], action);
                sceneWorld.AddLiveAction(action);
                progress?.Report(overallProgress += 0.2f/actionAssets.Count);
            }
        }
        
        /// <summary>
        /// Handles only assets pulled out of the main list by
        /// IsolateRmpAssetsInAssetGroupsFromAssetList: takes become dependency takes of the world
        /// animation, and clip groups are added standalone and mapped to the asset group that lists
        /// them. Both kinds download in parallel.
        /// </summary>
        private async Task LoadWorldClipGroups(World sceneWorld, List<RmpAssetGroup> sceneAssetGroups, List<RmpAsset> sceneAssets, IDictionary<RmpAsset, RmpAssetGroup> rmpAssetToRmpAssetGroup, IDictionary<RmpAsset, ISceneElement> assetToSceneElement, IProgress<float>? progress = null)
        {
            List<RmpAsset> takeRmpAssets = sceneAssets.FindAll(x => x.AssetType == RmpAssetType.Take);
            List<RmpAsset> groupRmpAssets = sceneAssets.FindAll(x => x.AssetType == RmpAssetType.ClipGroup);
            
            Task<List<BaseClip>> takeAssetsTask = LoadAssets<BaseClip>(takeRmpAssets);
            Task<List<ClipGroup>> clipGroupAssetsTasks = LoadAssets<ClipGroup>(groupRmpAssets);

            await Task.WhenAll(clipGroupAssetsTasks, takeAssetsTask);
            List<BaseClip> takeAssets = takeAssetsTask.Result;
            List<ClipGroup> clipGroupAssets = clipGroupAssetsTasks.Result;
            
            // Progress runs from 0.5, adding 0.15 across the takes and 0.15 across the groups,
            // ending near 0.8.
            var overallProgress = 0.5f;
            progress?.Report(overallProgress);
            
            //Add the takes to the animation, the animation controller will look after when playing them
            //Similar as AddComponent
            for (var i = 0; i < takeRmpAssets.Count; i++)
            {
                // LoadAssets keeps failed downloads as null entries, so the index pairing holds
                // and this check skips them.
                var sceneTake = takeAssets[i];
                if (sceneTake is null)
                {
                    _logger.Error(
                        "BaseClip is null for asset:{takeRmpAssets.name} type:{takeRmpAssets.asset_type} and asset_id: {takeRmpAssets.asset_id}",
                        takeRmpAssets[i].name,
                        takeRmpAssets[i].asset_type,
                        takeRmpAssets[i].asset_id);
                    continue;
                }

                // Only AnimationClip takes are registered with the animation, but every non-null
                // take is still recorded in the map.
                AddClipGroupTake(sceneWorld, sceneTake);

                assetToSceneElement.Add(takeRmpAssets[i], sceneTake);
                progress?.Report(overallProgress += 0.15f/takeRmpAssets.Count);
            }

            //Add the StandaloneClipGroupAsset (a standalone  asset not related to entity hierarchy)
            for(var i = 0; i < groupRmpAssets.Count; i++)
            {
                ClipGroup sceneClipGroup = clipGroupAssets[i];
                //Get the corresponding group for this clip-group asset
                RmpAssetGroup assetGroup = FindAssetGroup(sceneAssetGroups, groupRmpAssets[i]);

			    // A null clip group is logged and skipped, as a null take is above.
			    if (sceneClipGroup is null)
			    {
				    _logger.Error(
					    "ClipGroup is null for asset:{groupRmpAssets}, type:{groupRmpAssets.asset_type} and asset_id: {groupRmpAssets.asset_id}",
					    groupRmpAssets[i].ToString(),
					    groupRmpAssets[i].asset_type,
					    groupRmpAssets[i].asset_id);
				    continue;
			    }

			    sceneWorld.animation.AddClipGroupStandalone(sceneClipGroup);
                // assetGroup is null when no group lists this asset, and that null is stored as
                // the value.
                rmpAssetToRmpAssetGroup.Add(groupRmpAssets[i], assetGroup);
                assetToSceneElement.Add(groupRmpAssets[i], sceneClipGroup);
                
                progress?.Report(overallProgress += 0.15f/groupRmpAssets.Count);
            }
		}
        
        /// <summary>
        /// Puts each folder record in the map with a null element so folders appear in the load
        /// result.
        /// </summary>
        private void LoadSceneFolders(List<RmpAsset> sceneAssets, ProjectId projectId, IDictionary<RmpAsset, ISceneElement> assetToSceneElement, IProgress<float>? progress = null)
        {
            List<RmpAsset> folderAssets = sceneAssets.FindAll(a => a.AssetType == RmpAssetType.Folder);
            _logger.Information("Found {folderAssetsCount} Folder assets for scene", folderAssets.Count);

            foreach (RmpAsset rmpAsset in folderAssets)
            {
                assetToSceneElement.Add(rmpAsset, null);
            }
        }

        /// <summary>
        /// Looks up by asset and texture id first, deleted or not; if that fails and an md5 is
        /// given, falls back to a non-deleted texture of the same asset with that md5. No match
        /// throws, and persistence is written before the cached record is flagged.
        /// </summary>
        internal async Task DeleteTextureAsset(AssetId assetId, string textureId, long lastModified, string? md5 = null)
        {
	        RmpTexture? textureToMark =
		        _sceneData.sceneTextures.Find(x => x.asset_id == assetId && x.texture_id == textureId);
	        if (textureToMark is null )
	        {
		        textureToMark = md5 is not null
			        ? _sceneData.sceneTextures.Find(x => x.asset_id == assetId && x.md5 == md5 && !x.is_deleted)
			        : null;
				
		        if (textureToMark is null )
		        {
			        throw new InvalidOperationException($"[Texture TeamID:{TeamId.Value} TextureId:{textureId} md5:{md5}] not found.");
		        }
	        }

	        await _scenePersistence.MarkTextureAssetDeleted(TeamId, textureToMark, lastModified);
	        textureToMark.SetDeleted(true);
	        textureToMark.last_modified = lastModified;
        }

        /// <summary>
        /// Non-clips and unlisted clip types give Other; in a type switch the first matching case
        /// wins.
        /// </summary>
        internal RmpClipSubType GetRmpClipSubType<T>(T sceneElement) where T : ISceneElement
        {
            RmpClipSubType clipSubType = RmpClipSubType.Other;
            if (sceneElement is BaseClip clip)
            {
                switch (clip)
                {
                    case ActorClip:
                        clipSubType = RmpClipSubType.Object;
                        break;
                    case CharacterClip:
                        clipSubType = RmpClipSubType.Skeleton;
                        break;
                    case MotionClip:
                        clipSubType = RmpClipSubType.MotionGroup;
                        break;
                    case LiveActorClip:
                        clipSubType = RmpClipSubType.LiveClip;
                        break;
                }
            }

            return clipSubType;
        }

        /// <summary>
        /// created_at and last_modified share one timestamp, and each call mints a new asset id.
        /// </summary>
        private RmpAsset GetSceneElementsRmpAsset<T>(T sceneAsset, FolderId folderId, RmpAssetType assetType,
            RmpAssetSubType assetSubType) where T : ISceneElement
        {
            RmpClipSubType clipSubType = GetRmpClipSubType(sceneAsset);
            long unixNow = SyncingHelper.GetUnixNow();

            var rmpAsset = new RmpAsset()
            {
                created_by = _userId,
                created_at = unixNow,
                team_id = TeamId,
                project_id = ProjectId,
                scene_id = SceneId,
                folder_id = folderId,
                asset_id = AssetId.New(),
                asset_type = RmpAsset.GetRmpAssetTypeString(assetType),
                asset_subtype = RmpAsset.GetRmpSubAssetTypeString(assetSubType),
                clip_subtype = RmpAsset.GetRmpClipSubTypeString(clipSubType),
                last_modified = unixNow,
                name = sceneAsset.name,
            };

            return rmpAsset;
        }

        /// <summary>
        /// Copies each present texture into the library and replaces it in the material with one
        /// tied to assetId, keeping its texture id or minting a Guid, with the md5 the library
        /// reports for the copy. The returned list holds the replacement textures in
        /// TextureTypeEnumerator order.
        /// </summary>
        private List<Texture> CreateTexturesFromMaterial(LocalTextureLibrary localTextureLibrary, MaterialComponent materialComponent, TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            long unixNow = SyncingHelper.GetUnixNow();

            var texturesInTexturesType = new List<Texture>();

            foreach (TextureType type in new TextureTypeEnumerator())
            {
                if (!materialComponent.textures.ContainsKey(type))
                    continue;

				Texture texture = materialComponent.textures[type];
				var filePath = localTextureLibrary.AddTextureFileToLibrary(texture.pathToFile, true, false);
				materialComponent.textures[type] = new Texture(filePath, texture.type, assetId.Value,
					string.IsNullOrEmpty(texture.textureId) ? Guid.NewGuid().ToString() : texture.textureId,
					localTextureLibrary.GetMd5(filePath ));
				texturesInTexturesType.Add(materialComponent.textures[type]);
            }

            return texturesInTexturesType;
        }
        
        /// <summary>
        /// Rebuilds a texture only when the library has a file for its md5, keeping asset id,
        /// texture id and md5 and using the loop's texture type.
        /// </summary>
        private void UpdateTexturesToLocal(MaterialComponent component)
        {
	        if (component.textures is null || component.textures.Count == 0)
		        return;

	        foreach (TextureType type in new TextureTypeEnumerator())
	        {
		        if (!component.textures.ContainsKey(type))
			        continue;

		        var textureToUpdate = component.textures[type];

		        var filePath = _localTextureLibrary.GetLocalTexturePath(textureToUpdate.md5);

		        if (!string.IsNullOrEmpty(filePath))
		        {
			        component.textures[type] = new Texture(filePath, type, textureToUpdate.assetId,
				        textureToUpdate.textureId, textureToUpdate.md5);
		        }
	        }
        }
        
        /// <summary>
        /// Given a group and a asset list. Method will return a list not containing
        /// the rmp-assets that contained within asset-groups.
        /// </summary>
        /// <returns></returns>
        private List<RmpAsset> IsolateRmpAssetsInAssetGroupsFromAssetList(List<RmpAssetGroup> assetGroups, List<RmpAsset> assetList)
        {
            // The returned list holds the records, found in assetList, that non-deleted groups
            // list; LoadWorld subtracts it from its own list. A null list gives an empty result.
            if (assetList is null)
                return new List<RmpAsset>();

            Dictionary<string, RmpAssetGroup> assetIdsInGroups = new ();
            foreach (RmpAssetGroup rmpAssetGroup in assetGroups)
            {
                if (rmpAssetGroup.is_deleted)
                    continue;
                
                foreach (string assetId in rmpAssetGroup.asset_ids)
                {
                    // An asset id listed by two non-deleted groups makes Add throw
                    // ArgumentException.
                    assetIdsInGroups.Add(assetId, rmpAssetGroup);
                }
            }

            var rmpAssetsInGroup = new List<RmpAsset>();
            foreach ((var assetId, RmpAssetGroup group) in assetIdsInGroups)
            {
                // Ids with no matching record are logged as a warning and skipped.
                RmpAsset? groupSceneAsset = assetList.Find(x => x.asset_id.Value == assetId);
                if (groupSceneAsset is null)
                {
                    _logger.Warning(
                        "[IsolateRmpAssetsInAssetGroupsFromAssetList]: Expected an rmp in list that was in group and not in scene asset list! AssetId: {assetId}",
                        assetId);
                    continue;
                }
                
                rmpAssetsInGroup.Add(groupSceneAsset);
                
                // A group whose listed record is flagged deleted is removed from assetGroups,
                // which changes the caller's list.
                if(groupSceneAsset.is_deleted)
                    assetGroups.Remove(group);
            }

            return rmpAssetsInGroup;
        }

        /// <summary>
        /// Returns the first group in list order whose ids include the asset, deleted groups
        /// included; logs a warning and returns null when none does.
        /// </summary>
        private RmpAssetGroup? FindAssetGroup(List<RmpAssetGroup> sceneAssetGroups, RmpAsset clipGroupAsset)
        {
            foreach (RmpAssetGroup assetGroup in sceneAssetGroups)
            {
                if (assetGroup.asset_ids.Contains(clipGroupAsset.asset_id))
                    return assetGroup;
            }

            _logger.Warning(
                "[SceneSession.FindAssetGroup]: Did not find asset group in list for clipGroupAsset with id: {clipGroupAsset.asset_id}",
                clipGroupAsset.asset_id);
            return null;
        }

        /// <summary>
        /// Clips that are not AnimationClip are ignored here.
        /// </summary>
        private void AddClipGroupTake(World sceneWorld, BaseClip clipGroupTake)
        {
            if (clipGroupTake is AnimationClip)
            {
                sceneWorld.animation.AddClipGroupDependencyTake(clipGroupTake as AnimationClip);
            }
        }

        /// <summary>
        /// Both overloads log with the calling member, file and line supplied through the Caller
        /// attributes, and return the exception for the caller to throw.
        /// </summary>
        private static Exception NewExceptionAndLogError(ILogger logger, string message, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0) 
            => NewExceptionAndLogError(logger, new InvalidOperationException(message), callerMemberName, callerFilePath, callerLineNumber);

        private static Exception NewExceptionAndLogError(ILogger logger, Exception exception, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            logger.WithSourceInfo(callerMemberName, callerFilePath, callerLineNumber).Error(exception, exception.Message);
            return exception;
        }

        public Task<SceneAssetModifications> LoadAllApplicablePropertyChanges(long lastSynced)
        {
            return _scenePersistence.LoadAllApplicablePropertyChanges(TeamId,ProjectId,SceneId, lastSynced);
        }

        public Task AddSceneAssetModifications(RmpAsset localRmpAsset, long localSyncTimestamp, long serverSyncTimestamp,
            SceneAssetModifications pendingLocalAssetModifications,
            SceneAssetSyncedModifications onlineModifications)
        {
	        return _scenePersistence.AddSceneAssetModifications(localRmpAsset, localSyncTimestamp, serverSyncTimestamp, pendingLocalAssetModifications, onlineModifications);
        }

        public Task UpdateSceneAssetsModificationsStatuses(IEnumerable<AssetModificationSyncingStatus> data)
        {
	        return _scenePersistence.UpdateSceneAssetsModificationsStatuses(data);
        }

        internal Task SetSyncTimestamp(long timestamp)
        {
	        return _scenePersistence.SetSyncTimestamp(timestamp);
        }

        internal async Task<byte[]?> LoadTextureData(AssetId assetId, string textureId, string md5, string name)
        {
			// The local library is tried first by md5; persistence is asked only on a miss.
			if(_localTextureLibrary.LibraryContainsTextureMd5(md5))
				return await IOHelper.ReadFileBytesAsync(_localTextureLibrary.GetLocalTexturePath(md5!));
			
			return await _scenePersistence.LoadTextureData(assetId, textureId, name, md5);
        }
        
        /// <summary>
        /// Disposing the returned handle releases the lock; callers outside this class can use it
        /// to order their own work against deletes and modification marks.
        /// </summary>
        public Task<IDisposable> Lock() => _asyncLock.LockAsync();
    }
}
