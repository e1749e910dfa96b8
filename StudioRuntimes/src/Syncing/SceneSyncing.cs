/*
 * Keeps a scene's local store and its remote copy in step, moving textures, assets, asset groups
 * and per-property modifications in both directions. Sync requests come from RequestSync or from
 * the onSyncRequested event of a SceneAPI registered through AttachEvents. They are put on a
 * concurrent queue, and the DashboardSyncing timer is reset, so SetDashboardSyncingInstance must
 * be called before the first request. SyncTimerCallbackAsync, given this instance, drains the
 * queue, merges requests for the same scene and calls SyncSceneData. SyncSceneData locks the local
 * scene, diffs both sides into pairs and hands each pair to SyncSceneDataPair, while
 * UpdateLocalModifiedPair exchanges modifications and applies them to a loaded scene. Each entry
 * point clears and refills the shared scenes list, which observers read for per-item status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Persistence.Texture;
using EntityTypes.Folders;
using Jalvorix.Configuration;
using Serilog;
using StudioRuntimes.Managers;
using ApiException = GarmeDor.ApiException;

namespace StudioRuntimes.Syncing
{
    public class SceneSyncing : ISceneSyncing
    {
        /// <summary>
        /// Retry budget for SQLiteOptimisticConcurrencyException in both retry loops. Each loop
        /// checks the counter before decrementing it, so a scene gets one first attempt plus 10
        /// retries: 11 attempts in total.
        /// </summary>
        private const int MAX_TRIES_COUNT = 10;
        private readonly SceneManager _sceneManager;
        private readonly Serilog.ILogger _logger;
        /// <summary>
        /// Builds the remote SceneAPI for a team/project/scene. It is called again on every sync
        /// and every IsFullySynced check rather than being cached here.
        /// </summary>
        private readonly Func<GarmeDor.models.ValueObjects.TeamId, GarmeDor.models.ValueObjects.ProjectId, GarmeDor.models.ValueObjects.SceneId, Task<FileAPI.Scene.SceneAPI>> _remoteSceneAPIFactory;
        private readonly IScenePersistenceFactory _localScenePersistenceFactory;
        private readonly IInternetConnectivityManager _connectivityManager;
        private readonly LocalTextureLibrary _localTextureLibrary;
        private readonly ICommercialManager _commercialManager;
        /// <summary>
        /// Set once through SetDashboardSyncingInstance. ResetSyncTimer calls through it, so
        /// RequestSync needs it to be non-null.
        /// </summary>
        private DashboardSyncing _dashboardSyncing;

        public event EventHandler<SyncingSceneStartedArgs> onSyncingStarted;
        public event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        public event EventHandler<SyncingSceneCompletedArgs> onSyncingCompleted;

        private const string SYNC_DELAY_IN_MILLISECONDS_KEY = "SceneSyncing.SyncDelayInMilliseconds";
        /// <summary>
        /// Not read or written anywhere in this class.
        /// </summary>
        private static bool s_syncingInCallbackThread = false;
        /// <summary>
        /// The scenes and items of the current sync run. SyncSceneData and SyncModifiedLocalScenes
        /// clear it at the start, and SyncSceneAssets looks scenes up in it by their ids.
        /// </summary>
        public EventList<SyncedScene> scenes { get; } = new EventList<SyncedScene>();
        /// <summary>
        /// Delay passed to the dashboard timer for non-immediate requests. Stays at 5000 ms unless
        /// the setting under SYNC_DELAY_IN_MILLISECONDS_KEY overrides it.
        /// </summary>
        private readonly int _syncDelayInMilliseconds = 5000;
        /// <summary>
        /// Filled by RequestSync and drained in batches by SyncTimerCallbackAsync. Each entry
        /// carries a job that is completed or faulted once its scene has been handled.
        /// </summary>
        private readonly ConcurrentQueue<SyncSceneQueueData> _syncQueue = new ConcurrentQueue<SyncSceneQueueData>();

        /// <summary>
        /// Maps team/project/scene to the SceneAPI whose sync events this instance handles.
        /// AttachEvents writes to it, DetachEvents removes from it and TryGetAttachedSceneAPI reads
        /// it.
        /// </summary>
        private Dictionary<ValueTuple<GarmeDor.models.ValueObjects.TeamId, GarmeDor.models.ValueObjects.ProjectId, GarmeDor.models.ValueObjects.SceneId>, FileAPI.Scene.SceneAPI> _attachedSceneAPIs = new Dictionary<ValueTuple<GarmeDor.models.ValueObjects.TeamId, GarmeDor.models.ValueObjects.ProjectId, GarmeDor.models.ValueObjects.SceneId>, FileAPI.Scene.SceneAPI>();

        public SceneSyncing(Serilog.ILogger logger,
            Func<GarmeDor.models.ValueObjects.TeamId, GarmeDor.models.ValueObjects.ProjectId, GarmeDor.models.ValueObjects.SceneId, Task<FileAPI.Scene.SceneAPI>> remoteSceneAPIFactory,
            SceneManager sceneManager,
            IScenePersistenceFactory localScenePersistenceFactory,
            IInternetConnectivityManager connectivityManager,
            LocalTextureLibrary localTextureLibrary,
            ICommercialManager commercialManager,
            ISettings settings = null)
        {
            _logger = logger.ForContext<SceneSyncing>();
            _remoteSceneAPIFactory = remoteSceneAPIFactory;
            _sceneManager = sceneManager;
            _localScenePersistenceFactory = localScenePersistenceFactory;
            _connectivityManager = connectivityManager;
            _localTextureLibrary = localTextureLibrary;
            _commercialManager = commercialManager;
            // With no settings object the null-conditional yields null, and the field keeps its
            // 5000 ms default. Otherwise the stored value is used, with the default as fallback.
            _syncDelayInMilliseconds = settings?.GetValue(SYNC_DELAY_IN_MILLISECONDS_KEY, _syncDelayInMilliseconds) ?? _syncDelayInMilliseconds;
        }

        /// <summary>
        /// May be called once only. A second call or a null argument throws, so the timer target
        /// cannot be swapped after requests have started.
        /// </summary>
        internal void SetDashboardSyncingInstance(DashboardSyncing dashboardSyncing)
        {
            if (_dashboardSyncing != null)
                throw new InvalidOperationException("DashboardSyncing instance is already set.");

            _dashboardSyncing = dashboardSyncing ?? throw new ArgumentNullException(nameof(dashboardSyncing));
        }

        public FileAPI.Scene.SceneAPI TryGetAttachedSceneAPI(GarmeDor.models.ValueObjects.TeamId teamId, GarmeDor.models.ValueObjects.ProjectId projectId, GarmeDor.models.ValueObjects.SceneId sceneId)
        {
            // Returns null when no API has been attached for that exact team/project/scene triple.
            return _attachedSceneAPIs.TryGetValue((teamId, projectId, sceneId), out var result) ? result : null;
        }

        public void AttachEvents(FileAPI.Scene.SceneAPI sceneAPI, GarmeDor.models.ValueObjects.TeamId teamId, GarmeDor.models.ValueObjects.ProjectId projectId, GarmeDor.models.ValueObjects.SceneId sceneId)
        {
            // Detaching first removes any earlier subscription and map entry for this API. The
            // handler therefore never runs twice per event, and each API sits under at most one
            // key, which the SingleOrDefault in DetachEvents relies on.
            DetachEvents(sceneAPI);
            sceneAPI.onSyncRequested += SceneAPI_onSyncRequested;
            _attachedSceneAPIs[(teamId, projectId, sceneId)] = sceneAPI;
        }

        public void DetachEvents(FileAPI.Scene.SceneAPI sceneAPI)
        {
            sceneAPI.onSyncRequested -= SceneAPI_onSyncRequested;
            // If the API was never attached, SingleOrDefault gives a default pair, and Remove is
            // called with a default tuple key.
            var keyValuePair = _attachedSceneAPIs.SingleOrDefault(x => x.Value == sceneAPI);
            _attachedSceneAPIs.Remove(keyValuePair.Key);
        }

        internal async Task SyncSceneData(GarmeDor.models.ValueObjects.TeamId teamId, GarmeDor.models.ValueObjects.ProjectId projectId, GarmeDor.models.ValueObjects.SceneId sceneId, FileAPI.Scene.SceneAPI localSceneAPI, bool stopOnRemoteChanges = false, IProgress<SyncProgressEventArgs> progress = null)
        {
            // Starts a fresh run. Items from any earlier run in the shared list are dropped before
            // this scene's entry is added.
            scenes.Clear();

            // Holds the local scene lock for the whole load-diff-apply sequence. The lock is
            // released only after the private overload has finished or thrown.
            using (await localSceneAPI.Lock())
            {
                var syncedScene = new SyncedScene(teamId, projectId, sceneId, SyncItemStatus.Pending, null);
                var localSceneData = await localSceneAPI.LoadSceneData(teamId, projectId, sceneId);
                // Seeds the item list with assets the local side already marks as modified.
                // SyncSceneAssets later adds pair-based items, skipping any whose ID is already
                // listed here.
                var modifiedSceneAssets = await FileAPI.Scene.SceneAPI.GetModifiedSceneAssets(localSceneData);

                syncedScene.syncingItems.AddRange(modifiedSceneAssets);
                scenes.Add(syncedScene);

                // Sends each progress value both to the onSyncingProgress event and to the
                // caller's optional IProgress.
                void ReportProgress(SyncProgressEventArgs e)
                {
                    onSyncingProgress?.Invoke(this, e);
                    progress?.Report(e);
                }

                await SyncSceneData(syncedScene, localSceneData, localSceneAPI, ReportProgress, stopOnRemoteChanges);
            }
        }

        private async Task SyncSceneData(SyncedScene syncedScene, FileAPI.Scene.SceneData localSceneData, FileAPI.Scene.SceneAPI localSceneAPI, Action<SyncProgressEventArgs> reportProgress, bool stopOnRemoteChanges)
        {
            try
            {
                // Loads remote scene data fresh on each attempt, so the diff is always against the
                // server state at sync time.
                var remoteSceneAPI = await _remoteSceneAPIFactory(syncedScene.teamId, syncedScene.projectId, syncedScene.sceneId);
                var remoteSceneData = await remoteSceneAPI.LoadSceneData(syncedScene.teamId, syncedScene.projectId, syncedScene.sceneId);
                await SyncSceneAssets(syncedScene.teamId, syncedScene.projectId, syncedScene.sceneId, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI, reportProgress, stopOnRemoteChanges).ConfigureAwait(false);
            }
            catch (ApiException exception) when (exception.StatusCode == 403)
            {
                // A 403 from the remote API is logged as a warning and swallowed. The caller
                // treats it as a finished sync, and queued jobs complete normally.
                _logger.Warning("Syncing {team_id}/{project_id}/{scene_id} failed. {statusCode}: {ex.Message}", syncedScene.teamId, syncedScene.projectId, syncedScene.sceneId, exception.StatusCode, exception.Message);
            }
            catch (Exception exception)
            {
                // Every other failure is logged and rethrown. This lets the retry loops see
                // SQLiteOptimisticConcurrencyException and lets SyncTimerCallbackAsync fault the
                // queued jobs.
                _logger.Error(exception, "Syncing {team_id}/{project_id}/{scene_id} failed.", syncedScene.teamId, syncedScene.projectId, syncedScene.sceneId);
                throw;
            }
        }

        /// <summary>
        /// Check used to verify that both sides agree. It returns true when every check passes; on
        /// any mismatch it throws an exception naming the check rather than returning false.
        /// </summary>
        internal async Task<bool> IsFullySynced(GarmeDor.models.ValueObjects.TeamId teamId, GarmeDor.models.ValueObjects.ProjectId projectId, GarmeDor.models.ValueObjects.SceneId sceneId, FileAPI.Scene.SceneAPI localSceneAPI)
        {
            var remoteSceneAPI = await _remoteSceneAPIFactory(teamId, projectId, sceneId);
            var remoteSceneData = await remoteSceneAPI.LoadSceneData(teamId, projectId, sceneId);

            var localSceneData = await localSceneAPI.LoadSceneData(teamId, projectId, sceneId);

            var localSceneAssets = localSceneData.GetAllSceneAssets();
            var remoteSceneAssets = remoteSceneData.GetAllSceneAssets();
            var syncingPairs = new List<Pair.SyncingPair<GarmeDor.models.RmpAssetBase>>();

            // Any pair from the plain status check or the diff check means local and remote still
            // differ.
            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatus(localSceneAssets, remoteSceneAssets));

            var syncingDiffPairs = SyncingHelper.CheckSyncingStatusForRmpAssets(localSceneAssets, remoteSceneAssets);

            // sync status checks //
            bool isPairsSynced = syncingPairs.Count == 0 && syncingDiffPairs.Count == 0;
            if (!isPairsSynced)
            {
                throw new Exception("RMP items count mismatch");
            }

            // modification sync checks //
            bool isModificationsSynced = true;
            // For each local asset, compares the modification counts on both sides and then the
            // server_sync_ts of the matching remote asset.
            foreach (var rmpAsset in localSceneAssets)
            {
                var onlineAssetModifications = await remoteSceneAPI.LoadSceneAssetModifications(rmpAsset.asset_id, -1);
                var localAssetModifications = await localSceneAPI.LoadSceneAssetModifications(rmpAsset.asset_id, -1);

                if (onlineAssetModifications == null && localAssetModifications == null)
                {
                    // both are null - valid
                }
                else if (onlineAssetModifications.assetChanges.Count != localAssetModifications.assetChanges.Count)
                {
                    isModificationsSynced = false;

                    throw new Exception($"Modifications count mismatch");
                }

                var onlineAsset = remoteSceneAssets.FirstOrDefault(x => x.asset_id == rmpAsset.asset_id);
                if (onlineAsset == null) throw new Exception("remote asset not found");

                if (rmpAsset.server_sync_ts != onlineAsset.server_sync_ts) throw new Exception("remote & local asset not in sync");
            }

            return isModificationsSynced;
        }

        private async Task SyncSceneAssets(GarmeDor.models.ValueObjects.TeamId teamId, GarmeDor.models.ValueObjects.ProjectId projectId, GarmeDor.models.ValueObjects.SceneId sceneId, FileAPI.Scene.SceneData localSceneData, FileAPI.Scene.SceneData remoteSceneData, FileAPI.Scene.SceneAPI localSceneAPI, FileAPI.Scene.SceneAPI remoteSceneAPI, Action<SyncProgressEventArgs> reportProgress, bool stopOnRemoteChanges = false)
        {
            // Reuses the entry that SyncSceneData or SyncModifiedLocalScenes already placed in
            // scenes, so its pre-filled items are kept. A new entry is added only when this scene
            // is not listed.
            SyncedScene scene = scenes.Find(x => x.teamId == teamId && x.projectId == projectId && x.sceneId == sceneId);
            if (scene == null)
            {
                scene = new SyncedScene(teamId, projectId, sceneId, SyncItemStatus.Pending, null);
                scenes.Add(scene);
            }

            // ToDictionary throws on duplicate ids, so two textures, assets or groups with the
            // same id on one side abort the whole scene sync.
            var localTextureAssets = localSceneData.GetAllSceneTextureAssets().ToDictionary(x => x.texture_id);
            var remoteTextureAssets = remoteSceneData.GetAllSceneTextureAssets().ToDictionary(x => x.texture_id);
            var syncingPairs = SyncingHelper.CheckSyncingStatus(localTextureAssets, remoteTextureAssets);
            // Pairs are gathered in a fixed order (textures, then assets, then groups), and that
            // order decides the order of the items added below.
            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatusForRmpTextures(localTextureAssets, remoteTextureAssets, _localTextureLibrary));

            var localSceneAssets = localSceneData.GetAllSceneAssets().ToDictionary(x => x.asset_id.Value);
            var remoteSceneAssets = remoteSceneData.GetAllSceneAssets().ToDictionary(x => x.asset_id.Value);
            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatus(localSceneAssets, remoteSceneAssets));
            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatusForRmpAssets(localSceneAssets, remoteSceneAssets));

            var localAssetGroups = localSceneData.GetAllSceneAssetGroups().ToDictionary(x => x.group_id);
            var remoteAssetGroups = remoteSceneData.GetAllSceneAssetGroups().ToDictionary(x => x.group_id);
            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatus(localAssetGroups, remoteAssetGroups));

            // One item per differing object. A pair whose asset ID is already an item, for example
            // one seeded from the local modified list, does not create a second item.
            foreach (var syncingPair in syncingPairs)
            {
                var asset = (GarmeDor.models.RmpSceneAssetBase)syncingPair.GetAsset();
                if (scene.syncingItems.Any(x => x.RmpSceneAsset.ID == asset.ID))
                    continue; //  skip duplicate entries

                scene.syncingItems.Add(new SyncingSceneItem(asset, SyncItemStatus.Pending, syncingPair.status));
            }

            reportProgress.Invoke(new SyncProgressEventArgs(0));


            var exceptions = new List<Exception>();
            // The count is taken once, so only the items present now are processed. With zero
            // items the float step becomes infinite, but the loop never runs, and only the 0 and 1
            // reports are sent.
            int totalItems = scene.syncingItems.Count;
            float progressStep = 1.0f / scene.syncingItems.Count;

            // When the caller asked to stop on remote changes and any remote-only object exists,
            // nothing is written. The local API raises its remote-changes event, and the method
            // returns without reporting 1.
            if (syncingPairs.Any(x => x.status == Syncing.Pair.SyncPairStatus.NewOnline) && stopOnRemoteChanges)
            {
                _logger.Warning("Detected remote changes. Skipping sync ...");
                localSceneAPI.RaiseRemoteChangesDetected();
                return;
            }

            // Turns per-item progress into scene progress. With 4 items the step is 0.25, so item
            // index 2 at half done reports (2 + 0.5) * 0.25 = 0.625.
            async Task SyncSceneAssetsProgress(SyncingSceneItem syncingItem, int index, int itemCount, float step)
            {
                _logger.Debug($"Syncing item {index + 1}/{itemCount} ({syncingItem.RmpSceneAsset.ID})");
                void OnOnProgressUpdated(object sender, float f)
                {
                    reportProgress.Invoke(new SyncProgressEventArgs($"Syncing items {index + 1}/{itemCount}", (index + f) * step));
                }

                syncingItem.Progress.onProgressUpdated += OnOnProgressUpdated;
                // Item failures are collected in exceptions instead of thrown, so one bad item
                // does not stop the rest. Only SQLiteOptimisticConcurrencyException escapes from
                // here.
                await SyncSceneAsset(localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI, syncingItem, syncingPairs, localSceneAssets, localAssetGroups, localTextureAssets, exceptions).ConfigureAwait(false);
                syncingItem.Progress.onProgressUpdated -= OnOnProgressUpdated;
            }

            for (int i = 0; i < totalItems; i++)
            {
                var syncingItem = scene.syncingItems[i];
                await SyncSceneAssetsProgress(syncingItem, i, totalItems, progressStep).ConfigureAwait(false);
            }

            reportProgress.Invoke(new SyncProgressEventArgs(1));

            // All item failures are thrown together after every item has been tried. The scene's
            // progress still reaches 1 before this.
            if (exceptions.Count > 0)
            {
                throw new AggregateException($"Syncing Scene Assets for Scene:{sceneId} finished with errors", exceptions);
            }
        }

        private async Task SyncSceneAsset(
            FileAPI.Scene.SceneData localSceneData,
            FileAPI.Scene.SceneData remoteSceneData,
            FileAPI.Scene.SceneAPI localSceneAPI,
            FileAPI.Scene.SceneAPI remoteSceneAPI,
            SyncingSceneItem syncingItem,
            List<Syncing.Pair.SyncingPair<GarmeDor.models.RmpAssetBase>> syncingPairs,
            Dictionary<string, GarmeDor.models.assets.RmpAsset> localSceneAssets,
            Dictionary<string, GarmeDor.models.assets.RmpAssetGroup> localAssetGroups,
            Dictionary<string, GarmeDor.models.RmpTexture> localTextureAssets,
            List<Exception> exceptions)
        {
            // Every item goes InProgress, then ends either Completed at progress 1 or Failed at
            // progress 0 with its exception.
            syncingItem.SetStatus(SyncItemStatus.InProgress);
            syncingItem.Progress?.Report(0);

            try
            {
                // Items with a pair carry a real difference. Items without one were only flagged
                // locally as modified and have no remaining diff.
                var pairIndex = syncingPairs.FindIndex(x => x.GetAsset().ID == syncingItem.RmpSceneAsset.ID);
                if (pairIndex != -1)
                {
                    var pair = syncingPairs[pairIndex];

                    _logger
                        .Verbose("Syncing Asset:{AssetId}, Name:{AssetName}, Type:{AssetType} and PairStatus:{PairStatus} for Scene:{SceneId}, Project:{ProjectId}, Team:{TeamId}",
                            syncingItem.RmpSceneAsset.asset_id, syncingItem.RmpSceneAsset.name,
                            syncingItem.RmpSceneAsset.GetType(), pair.status, syncingItem.RmpSceneAsset.scene_id, syncingItem.RmpSceneAsset.project_id,
                            syncingItem.RmpSceneAsset.team_id);

                    await SyncSceneDataPair(pair, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI, syncingItem.Progress);
                }
                else
                {
                    _logger
                        .Debug("Consolidating Asset: {AssetId}, Name: {AssetName}, Type: {AssetType} for Scene: {SceneId}, Project: {ProjectId}, Team: {TeamId}",
                            syncingItem.RmpSceneAsset.asset_id, syncingItem.RmpSceneAsset.name,
                            syncingItem.RmpSceneAsset.GetType(), syncingItem.RmpSceneAsset.scene_id, syncingItem.RmpSceneAsset.project_id,
                            syncingItem.RmpSceneAsset.team_id);

                    // Consolidation for items without a pair: the local record is marked as synced
                    // by copying last_modified into localLastModified and stamping
                    // localSyncTimestamp. Lookup tries assets, then groups, then textures;
                    // textures only get the timestamp.
                    if (localSceneAssets.TryGetValue(syncingItem.RmpSceneAsset.ID, out var localAsset))
                    {
                        localAsset.localLastModified = localAsset.last_modified;
                        localAsset.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.UpdateRmpAsset(localAsset);
                    }
                    else if (localAssetGroups.TryGetValue(syncingItem.RmpSceneAsset.ID, out var localAssetGroup))
                    {
                        localAssetGroup.localLastModified = localAssetGroup.last_modified;
                        localAssetGroup.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.SceneSyncing_UpdateRmpAssetGroup(localAssetGroup);
                    }
                    else if (localTextureAssets.TryGetValue(syncingItem.RmpSceneAsset.ID, out var localTexture))
                    {
                        localTexture.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.UpdateRmpTexture(localTexture);
                    }
                    else
                    {
                        // Reached when an item's ID is in none of the three local maps. The
                        // general catch below turns it into a Failed item.
                        throw new InvalidOperationException("This should not have happened.");
                    }
                }

                syncingItem.Progress?.Report(1);
                syncingItem.SetStatus(SyncItemStatus.Completed);
            }
            catch (FileAPI.Scene.Persistence.SQLiteOptimisticConcurrencyException)
            {
                // Rethrown so that the whole scene sync fails and the retry loops in
                // SyncTimerCallbackAsync and SyncModifiedLocalScenes can start again.
                throw;
            }
            catch (Exception exception)
            {
                _logger
                    .WithSourceInfo("SyncSceneAsset")
                    .Warning(exception,
                        "Failed to sync Asset: {AssetId}, Name: {AssetName}, Type: {AssetType} for Scene: {SceneId}, Project: {ProjectId}, Team: {TeamId}",
                        syncingItem.RmpSceneAsset.asset_id, syncingItem.RmpSceneAsset.name, syncingItem.RmpSceneAsset.GetType(),
                        syncingItem.RmpSceneAsset.scene_id, syncingItem.RmpSceneAsset.project_id, syncingItem.RmpSceneAsset.team_id);

                syncingItem.Progress?.Report(0);
                syncingItem.SetStatus(SyncItemStatus.Failed, exception);
                exceptions.Add(exception);
            }
        }

        /// <summary>
        /// Splits a folder path at its first '/'. For "X/a/b" the category text is "X", matched to
        /// FolderCategory ignoring case, and the folder name is "a/b". A path without '/' makes
        /// Substring throw, and unknown category text makes Enum.Parse throw.
        /// </summary>
        private static (FolderCategory FolderCategory, string FolderName) ExtractFolderCategoryFromFolderPath(string folderPath)
        {
            var folderCategorySpacerIndex = folderPath.IndexOf('/');
            var folderCategoryRaw = folderPath.Substring(0, folderCategorySpacerIndex);
            var folderName = folderPath.Substring(folderCategorySpacerIndex + 1);
            var folderCategory = (FolderCategory)Enum.Parse(typeof(FolderCategory), folderCategoryRaw, true);

            return (folderCategory, folderName);
        }

        /// <summary>
        /// Copies a group's id, name, member asset ids and last_modified onto the target side.
        /// </summary>
        private async Task<GarmeDor.models.assets.RmpAssetGroup> CreateSceneAssetGroup(GarmeDor.models.assets.RmpAssetGroup rmpAssetGroup, FileAPI.Scene.SceneAPI fromSceneAPI, FileAPI.Scene.SceneAPI toSceneAPI, IProgress<float> progressCallback)
        {
            if (rmpAssetGroup == null) throw new ArgumentNullException(nameof(rmpAssetGroup));

            return await toSceneAPI.CreateSceneAssetGroup
            (
                groupId: rmpAssetGroup.group_id,
                name: rmpAssetGroup.name,
                assetIds: rmpAssetGroup.asset_ids.ToArray(),
                timestamp: rmpAssetGroup.last_modified,
                raiseSync: false
            );
        }

        /// <summary>
        /// Creates on toSceneAPI an asset that exists on fromSceneAPI. Folder assets are rebuilt
        /// from their folder path. Other assets have their payload loaded from the source and
        /// passed to the target.
        /// </summary>
        private async Task<GarmeDor.models.assets.RmpAsset> CreateSceneAsset(
            GarmeDor.models.assets.RmpAsset assetToCreate,
            FileAPI.Scene.SceneAPI fromSceneAPI,
            FileAPI.Scene.SceneAPI toSceneAPI,
            IProgress<float> progressCallback = null)
        {
            // An asset without a type cannot be mapped to a payload type, so this fails before any
            // load or write.
            if (string.IsNullOrWhiteSpace(assetToCreate.asset_type))
            {
                _logger.Fatal(
                    "Failed to create asset with Id: '{asset_id}' and Name: '{asset_name}' ",
                    assetToCreate.asset_id, assetToCreate.name);

                throw new InvalidOperationException("Asset has no type.");
            }

            if (assetToCreate.AssetType == GarmeDor.models.assets.RmpAssetType.Folder)
            {
                var data = ExtractFolderCategoryFromFolderPath(assetToCreate.folder_path);
                return await toSceneAPI.CreateFolderAsset(assetToCreate.name, data.FolderName, data.FolderCategory, assetToCreate, false);
            }

            // Chooses the serialized payload type from the asset's type, so LoadAsset reads the
            // matching element shape.
            var messagePackType = GarmeDor.models.assets.RmpAsset.GetReflectedMessagePackType(assetToCreate.AssetType);
            var newSceneElement = await fromSceneAPI.LoadAsset(messagePackType, assetToCreate.team_id, assetToCreate.project_id, assetToCreate.scene_id, assetToCreate.asset_id, progressCallback) as Entities.SceneElement;

            // If the loaded object is not a SceneElement, the as-cast yields null. Nothing is
            // created, and callers then skip UpdateLocalModifiedPair.
            if (newSceneElement == null) return null;
            return await toSceneAPI.CreateSceneAsset(assetToCreate, newSceneElement, assetToCreate.folder_id, false, progressCallback);
        }

        /// <summary>
        /// Copies a texture across sides. Its md5 is required because the texture data is loaded by
        /// asset id, texture id, md5 and name.
        /// </summary>
        private async Task CreateTextureAsset(GarmeDor.models.RmpTexture assetToCreate, FileAPI.Scene.SceneAPI fromSceneAPI, FileAPI.Scene.SceneAPI toSceneAPI, IProgress<float> progressCallback = null)
        {
            if (string.IsNullOrWhiteSpace(assetToCreate.md5))
            {
                _logger.Fatal(
                    "Failed to create asset with Id: '{texture_id}' and Name: '{asset_name}' ",
                    assetToCreate.texture_id, assetToCreate.name);

                throw new InvalidOperationException("Asset has no md5 hash.");
            }

            var textureData = await fromSceneAPI.LoadTextureData(assetToCreate.asset_id, assetToCreate.texture_id, assetToCreate.md5, assetToCreate.name);

            await toSceneAPI.CreateTexture(assetToCreate, textureData, progressCallback);
        }

        /// <summary>
        /// Applies one diff pair in the direction its status gives. New and Deleted statuses copy
        /// or remove whole objects; Modified statuses copy fields and then reconcile modifications.
        /// A status not listed in the switch does nothing.
        /// </summary>
        private async Task SyncSceneDataPair(Syncing.Pair.SyncingPair<GarmeDor.models.RmpAssetBase> pair, FileAPI.Scene.SceneData localSceneData, FileAPI.Scene.SceneData remoteSceneData, FileAPI.Scene.SceneAPI localSceneAPI, FileAPI.Scene.SceneAPI remoteSceneAPI, IProgress<float> progressCallback = null)
        {
            switch (pair.status)
            {
                case Syncing.Pair.SyncPairStatus.NewLocal:

                    // Local-only asset: it is created remotely from a new RmpAsset built from the
                    // local one. Its modification history is then exchanged through
                    // UpdateLocalModifiedPair.
                    if (pair.localAsset is GarmeDor.models.assets.RmpAsset localRmpAsset)
                    {
                        var createdRemoteRmpAsset = await CreateSceneAsset(new GarmeDor.models.assets.RmpAsset(localRmpAsset), localSceneAPI, remoteSceneAPI, progressCallback);
                        if (createdRemoteRmpAsset != null)
                        {
                            await UpdateLocalModifiedPair(createdRemoteRmpAsset.team_id, createdRemoteRmpAsset.project_id, createdRemoteRmpAsset.scene_id, createdRemoteRmpAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                        }
                    }
                    else if (pair.localAsset is GarmeDor.models.assets.RmpAssetGroup localRmpAssetGroup)
                    {
                        await CreateSceneAssetGroup(localRmpAssetGroup, localSceneAPI, remoteSceneAPI, progressCallback);
                    }
                    else if (pair.localAsset is GarmeDor.models.RmpTexture localTexture)
                    {
                        // Once the texture upload succeeds, the local texture is stamped and saved
                        // as synced. If the upload throws, the stamp is not written, and the
                        // texture stays pending.
                        await CreateTextureAsset(new GarmeDor.models.RmpTexture(localTexture), localSceneAPI, remoteSceneAPI, progressCallback);

                        localTexture.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.UpdateRmpTexture(localTexture);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unhandled asset type ({pair.localAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                    }

                    break;
                case Syncing.Pair.SyncPairStatus.NewOnline:
                    // Remote-only asset: it is created locally from a new RmpAsset built from the
                    // remote one. Its modifications are then pulled through
                    // UpdateLocalModifiedPair.
                    if (pair.onlineAsset is GarmeDor.models.assets.RmpAsset onlineRmpAsset)
                    {
                        var createdLocalRmpAsset = await CreateSceneAsset(new GarmeDor.models.assets.RmpAsset(onlineRmpAsset), remoteSceneAPI, localSceneAPI, progressCallback);
                        if (createdLocalRmpAsset != null)
                        {
                            await UpdateLocalModifiedPair(createdLocalRmpAsset.team_id, createdLocalRmpAsset.project_id, createdLocalRmpAsset.scene_id, createdLocalRmpAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                        }
                    }
                    else if (pair.onlineAsset is GarmeDor.models.assets.RmpAssetGroup onlineRmpAssetGroup)
                    {
                        await CreateSceneAssetGroup(onlineRmpAssetGroup, remoteSceneAPI, localSceneAPI, progressCallback);
                    }
                    else if (pair.onlineAsset is GarmeDor.models.RmpTexture onlineTexture)
                    {
                        // A remote-only texture is created locally only when no local record
                        // exists for the pair.
                        if (pair.localAsset == null)
                        {
                            await CreateTextureAsset(new GarmeDor.models.RmpTexture(onlineTexture), remoteSceneAPI, localSceneAPI, progressCallback);
                        }
                        else
                        {
                            var remoteTexture = new GarmeDor.models.RmpTexture(onlineTexture);
                            var textureData = await remoteSceneAPI.LoadTextureData(remoteTexture.asset_id, remoteTexture.texture_id, remoteTexture.md5, remoteTexture.name);
                            _ = textureData;
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unhandled asset type ({pair.onlineAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                    }

                    break;

                case Syncing.Pair.SyncPairStatus.DeletedLocal:

                    // Deleted locally: the remote record is deleted using the local last_modified.
                    // The local record is then stamped and its pending modifications handed to
                    // UpdateLocalModifiedPair.
                    if (pair.localAsset is GarmeDor.models.assets.RmpAsset deletedLocalRmpAsset)
                    {
                        await remoteSceneAPI.DeleteSceneAsset(((GarmeDor.models.assets.RmpAsset)pair.onlineAsset), deletedLocalRmpAsset.last_modified);
                        deletedLocalRmpAsset.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await UpdateLocalModifiedPair(deletedLocalRmpAsset.team_id, deletedLocalRmpAsset.project_id, deletedLocalRmpAsset.scene_id, deletedLocalRmpAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                    }
                    else if (pair.localAsset is GarmeDor.models.assets.RmpAssetGroup deletedLocalRmpAssetGroup)
                    {
                        var changedRmpAssetGroup = (GarmeDor.models.assets.RmpAssetGroup)pair.onlineAsset;
                        await remoteSceneAPI.DeleteSceneAssetGroup(changedRmpAssetGroup, null, false);
                        changedRmpAssetGroup.localSyncTimestamp = TimestampHelper.GetUnixNow();
                    }
                    else if (pair.localAsset is GarmeDor.models.RmpTexture deletedLocalTexture)
                    {
                        var changedTexture = (GarmeDor.models.RmpTexture)pair.onlineAsset;
                        // The delete uses the remote texture's ids and md5 but the local deletion
                        // time. The local tombstone is then stamped and saved so it is no longer
                        // pending.
                        await remoteSceneAPI.DeleteTextureAsset(changedTexture.asset_id, changedTexture.texture_id, deletedLocalTexture.last_modified, changedTexture.md5);
                        deletedLocalTexture.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.UpdateRmpTexture(deletedLocalTexture);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unhandled asset type ({pair.localAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                    }

                    break;
                case Syncing.Pair.SyncPairStatus.DeletedOnline:
                    // Deleted remotely: the matching local record is deleted, using the remote
                    // record's last_modified where the call takes a timestamp.
                    if (pair.onlineAsset is GarmeDor.models.assets.RmpAsset deletedRemoteRmpAsset)
                    {
                        await localSceneAPI.DeleteSceneAsset(((GarmeDor.models.assets.RmpAsset)pair.localAsset), deletedRemoteRmpAsset.last_modified);
                    }
                    else if (pair.onlineAsset is GarmeDor.models.assets.RmpAssetGroup deletedRemoteRmpAssetGroup)
                    {
                        var changedRmpAssetGroup = (GarmeDor.models.assets.RmpAssetGroup)pair.localAsset;
                        await localSceneAPI.DeleteSceneAssetGroup(changedRmpAssetGroup, changedRmpAssetGroup.asset_ids[changedRmpAssetGroup.assets.Count - 1], false);
                    }
                    else if (pair.onlineAsset is GarmeDor.models.RmpTexture deletedRemoteTexture)
                    {
                        var changedTexture = (GarmeDor.models.RmpTexture)pair.localAsset;
                        await localSceneAPI.DeleteTextureAsset(changedTexture.asset_id, changedTexture.texture_id, deletedRemoteTexture.last_modified, changedTexture.md5);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unhandled asset type ({pair.onlineAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                    }

                    break;

                case Syncing.Pair.SyncPairStatus.ModifiedLocal:

                    // Local changes win: the remote copy takes the local fields and is saved
                    // remotely first. Only then is the local copy stamped and saved, so a failed
                    // remote write leaves the local asset still pending.
                    if (pair.localAsset is GarmeDor.models.assets.RmpAsset modifiedLocalRmpAsset && pair.onlineAsset is GarmeDor.models.assets.RmpAsset modifiedOnlineRmpAsset)
                    {
                        modifiedOnlineRmpAsset.UpdateFrom(modifiedLocalRmpAsset);
                        await remoteSceneAPI.UpdateRmpAsset(modifiedOnlineRmpAsset);
                        modifiedLocalRmpAsset.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.UpdateRmpAsset(modifiedLocalRmpAsset);
                        await UpdateLocalModifiedPair(modifiedLocalRmpAsset.team_id, modifiedLocalRmpAsset.project_id, modifiedLocalRmpAsset.scene_id, modifiedLocalRmpAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                    }
                    else if (pair.localAsset is GarmeDor.models.assets.RmpAssetGroup modifiedLocalRmpAssetGroup && pair.onlineAsset is GarmeDor.models.assets.RmpAssetGroup modifiedOnlineRmpAssetGroup)
                    {
                        modifiedOnlineRmpAssetGroup.UpdateFrom(modifiedLocalRmpAssetGroup);
                        await remoteSceneAPI.SceneSyncing_UpdateRmpAssetGroup(modifiedOnlineRmpAssetGroup);
                        modifiedLocalRmpAssetGroup.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.SceneSyncing_UpdateRmpAssetGroup(modifiedLocalRmpAssetGroup);
                    }
                    else if (pair.localAsset is GarmeDor.models.RmpTexture modifiedLocalTexture && pair.onlineAsset is GarmeDor.models.RmpTexture modifiedOnlineTexture)
                    {
                        // Texture content is not uploaded here. The local texture only takes over
                        // the remote last_modified and is stamped as synced, and a warning records
                        // both versions.
                        _logger.Warning("Local modified texture local:{@localTexture} remote: {@remoteTexture}", modifiedLocalTexture, modifiedOnlineTexture);
                        modifiedLocalTexture.last_modified = modifiedOnlineTexture.last_modified;
                        modifiedLocalTexture.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.UpdateRmpTexture(modifiedLocalTexture);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unhandled asset type ({pair.localAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                    }

                    break;

                case Syncing.Pair.SyncPairStatus.ModifiedLocalDiff:

                    // The fields already match, and only the modification lists differ, so just
                    // the modifications are exchanged.
                    if (pair.localAsset is GarmeDor.models.assets.RmpAsset modifiedDiffLocalRmpAsset)
                    {
                        await UpdateLocalModifiedPair(modifiedDiffLocalRmpAsset.team_id, modifiedDiffLocalRmpAsset.project_id, modifiedDiffLocalRmpAsset.scene_id, modifiedDiffLocalRmpAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unhandled asset type ({pair.localAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                    }

                    break;

                case Syncing.Pair.SyncPairStatus.ModifiedOnline:

                    if (pair.localAsset is GarmeDor.models.assets.RmpAsset syncedLocalRmpAsset && pair.onlineAsset is GarmeDor.models.assets.RmpAsset syncedOnlineRmpAsset)
                    {
                        // Remote changes win: the local asset takes the remote fields and is saved
                        // with false as the second argument. Then the modifications are exchanged.
                        syncedLocalRmpAsset.UpdateFrom(syncedOnlineRmpAsset);
                        await localSceneAPI.UpdateRmpAsset(syncedLocalRmpAsset, false);
                        await UpdateLocalModifiedPair(syncedOnlineRmpAsset.team_id, syncedOnlineRmpAsset.project_id, syncedOnlineRmpAsset.scene_id, syncedOnlineRmpAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                    }
                    else if (pair.localAsset is GarmeDor.models.assets.RmpAssetGroup syncedLocalRmpAssetGroup && pair.onlineAsset is GarmeDor.models.assets.RmpAssetGroup syncedOnlineRmpAssetGroup)
                    {
                        syncedLocalRmpAssetGroup.UpdateFrom(syncedOnlineRmpAssetGroup);
                        await localSceneAPI.SceneSyncing_UpdateRmpAssetGroup(syncedLocalRmpAssetGroup);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unhandled asset type ({pair.onlineAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                    }

                    break;

                case Syncing.Pair.SyncPairStatus.ModifiedOnlineDiff:

                    // Same as ModifiedLocalDiff, but keyed from the remote asset of the pair.
                    if (pair.onlineAsset is GarmeDor.models.assets.RmpAsset syncedOnlineRmpAsset2)
                    {
                        await UpdateLocalModifiedPair(syncedOnlineRmpAsset2.team_id, syncedOnlineRmpAsset2.project_id, syncedOnlineRmpAsset2.scene_id, syncedOnlineRmpAsset2.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unhandled asset type ({pair.onlineAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                    }

                    break;
            }
        }

        /// <summary>
        /// Exchanges per-property modifications for one asset, using the local server_sync_ts as
        /// the cursor. When nothing local is pending, remote changes after the cursor are fetched;
        /// otherwise the pending changes are sent, and the synced result is taken. Both sets are
        /// saved locally, and remote changes are then applied to the loaded scene if there is one.
        /// </summary>
        private async Task UpdateLocalModifiedPair(GarmeDor.models.ValueObjects.TeamId teamId, GarmeDor.models.ValueObjects.ProjectId projectId, GarmeDor.models.ValueObjects.SceneId sceneId, GarmeDor.models.ValueObjects.AssetId assetId, FileAPI.Scene.SceneData localSceneData, FileAPI.Scene.SceneData remoteSceneData, FileAPI.Scene.SceneAPI localSceneAPI, FileAPI.Scene.SceneAPI remoteSceneAPI)
        {
            // Reads from the scene data loaded at the start of the sync, not from a fresh load, so
            // the cursor is the one the diff was built on.
            var localRmpAsset = localSceneData.GetSceneAsset(assetId);

            var serverSyncTimestamp = localRmpAsset.server_sync_ts;
            var pendingLocalAssetModifications = await localSceneAPI.LoadPendingSceneAssetModifications(assetId);

            FileAPI.Scene.SceneAssetSyncedModifications onlineModifications;
            if (pendingLocalAssetModifications.assetChanges == null || pendingLocalAssetModifications.assetChanges.Count == 0)
            {
                var remoteModifications = await remoteSceneAPI.LoadSceneAssetModifications(assetId, serverSyncTimestamp);
                onlineModifications = new FileAPI.Scene.SceneAssetSyncedModifications(remoteModifications.lastSyncTimestamp, remoteModifications.assetChanges);
            }
            else
            {
                onlineModifications = await remoteSceneAPI.SyncSceneAssetModifications(assetId, pendingLocalAssetModifications.assetChanges, serverSyncTimestamp);
            }

            // The local sync time is the newest pending change. Pending timestamps 100, 140 and
            // 120 give 140; with no pending changes the current Unix time is used.
            var localSyncTimestamp = (pendingLocalAssetModifications.assetChanges != null && pendingLocalAssetModifications.assetChanges.Count != 0)
                ? pendingLocalAssetModifications.assetChanges.Max(x => x.timestamp)
                : SyncingHelper.GetUnixNow();

            // Saves the local sync time, the server's new sync time and both change sets, so a
            // later sync starts from the new cursor.
            await localSceneAPI.AddSceneAssetModifications(localRmpAsset, localSyncTimestamp, onlineModifications.lastSyncTimestamp, pendingLocalAssetModifications, onlineModifications);

            // Apply new online changes to local scene loaded in memory, since we handled server_sync_ts

            if (onlineModifications.assetChanges.Count == 0)
            {
                return;
            }

            // When the scene is not open in SceneManager, the stored changes are enough, and
            // nothing is applied in memory.
            var localScene = _sceneManager.GetSceneFromId(sceneId);
            if (localScene == null)
            {
                // not loaded
                return;
            }

            // Local changes are merged only when newer than the earliest incoming remote change.
            // With remote timestamps 200 and 260, a local change at 230 is kept and one at 180 is
            // dropped.
            var firstTimeStamp = onlineModifications.assetChanges.Min(x => x.timestamp);

            var localAssetModifications = await localSceneAPI.LoadSceneAssetModifications(assetId, -1);
            var localAssetChanges = localAssetModifications.assetChanges.Where(x => x.timestamp > firstTimeStamp).ToList();

            var allAssetChanges = new List<FileAPI.Scene.SceneAssetModification>();

            // For each property path, the change with the latest timestamp wins, and a tie goes to
            // the lower id. For a local change at 50 (id 7) and a remote one at 60 (id 3) on the
            // same path, the remote one is applied.
            allAssetChanges = allAssetChanges.Union(localAssetChanges).Union(onlineModifications.assetChanges)
                .GroupBy(x => x.propertyChange.path)
                .Select(g => g.OrderByDescending(x => x.timestamp).ThenBy(x => x.id).First())
                .ToList();

            if (allAssetChanges.Count == 0)
            {
                return;
            }

            for (var i = 0; i < allAssetChanges.Count; i++)
            {
                var modification = allAssetChanges[i];

                // Winning changes are applied in list order. Only those whose id came from the
                // remote set raise RemoteChangesApplied, so local edits replayed here do not look
                // like remote changes.
                localScene.world.ApplyChange(modification.propertyChange);

                if (onlineModifications.assetChanges.Any(x => x.id == modification.id))
                    localScene.RaiseRemoteChangesApplied(modification.propertyChange);
            }
        }

        private void ResetSyncTimer(int syncDelayInMilliseconds)
        {
            // Calls through _dashboardSyncing, so this requires SetDashboardSyncingInstance to
            // have been called.
            _dashboardSyncing.ResetSyncTimer(syncDelayInMilliseconds);
        }

        /// <summary>
        /// Processes all queued sync requests for one instance. The do-while repeats while the
        /// queue is non-empty after a pass, so requests added during a sync are handled in the same
        /// call.
        /// </summary>
        internal static async Task SyncTimerCallbackAsync(SceneSyncing sceneSyncing)
        {
            // Needed in case scene is created add elements to the queue 
            // while the list of queued scenes is being processed
            do
            {
                try
                {
                    var dataToSync = new List<SyncSceneQueueData>();
                    // Snapshots the queue. Requests added after this loop ends wait for the next
                    // pass of the outer do-while.
                    while (!sceneSyncing._syncQueue.IsEmpty)
                    {
                        if (sceneSyncing._syncQueue.TryDequeue(out var syncSceneData))
                            dataToSync.Add(syncSceneData);
                    }

                    // No internet connectivity skip sync for now
                    if (sceneSyncing._connectivityManager?.hasInternetConnectivity == false)
                    {
                        sceneSyncing._logger.Debug("No internet connectivity skipping scene sync for now.");

                        foreach (var job in dataToSync.Select(x => x.Job))
                        {
                            job.SetResult();
                        };

                        continue;
                    }

                    // Requests for the same SceneAPI and ids are merged into one sync. The first
                    // non-null progress reporter is used, and remote-change stopping applies if
                    // any request asked for it.
                    foreach (var dataGroup in dataToSync.GroupBy(x => new { x.SceneAPI, x.teamId, x.projectId, x.sceneId }))
                    {
                        var data = dataGroup.Key;
                        try
                        {
                            var tries = MAX_TRIES_COUNT;
                            var doneSyncing = false;

                            while (!doneSyncing)
                            {
                                try
                                {
                                    var progressor = dataGroup.Select(x => x.Progress).FirstOrDefault(x => x != null);
                                    await sceneSyncing.SyncSceneData(data.teamId, data.projectId, data.sceneId, data.SceneAPI, dataGroup.Any(x => x.StopOnRemoteChanges), progressor);

                                    doneSyncing = true;
                                }
                                catch (FileAPI.Scene.Persistence.SQLiteOptimisticConcurrencyException exception)
                                {
                                    // Retries only optimistic-concurrency conflicts. After the
                                    // 11th failed attempt the exception reaches the group catch,
                                    // and all jobs of the group are faulted.
                                    if (tries-- <= 0)
                                        throw;

                                    sceneSyncing._logger.Warning(exception, "Failed to sync scene team:{TeamId} project: {ProjectId} scene: {SceneId} retrying ...", data.teamId, data.projectId, data.sceneId);
                                }
                            }

                            foreach (var job in dataGroup.Select(x => x.Job))
                            {
                                job.SetResult();
                            };
                        }
                        catch (Exception exception)
                        {
                            // Any failure, including an exhausted retry budget, faults every job
                            // in this group. The remaining groups are still processed.
                            sceneSyncing._logger.Error(exception, "Failed to sync scene team:{TeamId} project: {ProjectId} scene: {SceneId}", data.teamId, data.projectId, data.sceneId);
                            foreach (var job in dataGroup.Select(x => x.Job))
                            {
                                job.SetException(exception);
                            };
                        }
                    }

                }
                catch (Exception e)
                {
                    // Failures outside the per-group handling are reported by raising
                    // onSyncingCompleted with null scene data and the exception. In this class,
                    // this is the only place that raises it.
                    sceneSyncing._logger.Error(e, "An error has occurred while syncing scene data.");
                    var scene = new SyncingSceneCompletedArgs(null, e);
                    sceneSyncing.RaiseSyncingCompleted(scene);
                }
            }
            while (!sceneSyncing._syncQueue.IsEmpty);
        }

        /// <summary>
        /// Swallows and logs handler exceptions so that a failing subscriber cannot break the sync
        /// loop.
        /// </summary>
        private void RaiseSyncingCompleted(SyncingSceneCompletedArgs syncingSceneCompletedArgs)
        {
            try
            {
                onSyncingCompleted?.Invoke(this, syncingSceneCompletedArgs);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to delegate onSyncingCompleted");
            }
        }

        /// <summary>
        /// Queues a sync of one scene and returns a job that completes when the scene has been
        /// processed. With syncNow the timer is reset to 0 ms; otherwise it is reset to the
        /// configured delay.
        /// </summary>
        public SyncQueuedJob RequestSync(FileAPI.Scene.SceneAPI sceneAPI, GarmeDor.models.ValueObjects.TeamId teamId, GarmeDor.models.ValueObjects.ProjectId projectId, GarmeDor.models.ValueObjects.SceneId sceneId, bool syncNow = false,
            bool stopOnRemoteChanges = true, IProgress<SyncProgressEventArgs> progress = null)
        {
            // When the selected team's entitlements disable syncing, the shared completed job is
            // returned, and nothing is queued.
            if (_commercialManager.GetSelectedTeamEntitlementsOrDefault().DisableSyncing)
                return SyncQueuedJob.s_completedJob;

            var syncSceneData = new SyncSceneQueueData(sceneAPI, teamId, projectId, sceneId, true, stopOnRemoteChanges, progress);

            _syncQueue.Enqueue(syncSceneData);

            ResetSyncTimer((syncNow) ? 0 : _syncDelayInMilliseconds);

            return syncSceneData.Job;
        }

        private void SceneAPI_onSyncRequested(object sender, RaiseSyncEventArgs e)
        {
            // Event-driven requests use the defaults: delayed, stopping on remote changes, and
            // without a progress reporter.
            RequestSync((FileAPI.Scene.SceneAPI)sender, e.team_id, e.project_id, e.scene_id);
        }

        /// <summary>
        /// Collects locally modified assets for the given scenes and groups them by team, project
        /// and scene. Every item is marked Pending with status ModifiedLocal. Scenes without
        /// modified assets do not appear in the result.
        /// </summary>
        internal async Task<List<SyncedScene>> GetLocalModifiedScenes(GarmeDor.models.ValueObjects.TeamId teamId, List<GarmeDor.models.RmpScene> rmpScenes)
        {
            _logger.Debug("Scanning for local changes for team {team}", teamId);

            var modifiedAssets = new List<GarmeDor.models.RmpSceneAssetBase>();
            foreach (var rmpScene in rmpScenes)
            {
                try
                {
                    var scenePersistence = await _localScenePersistenceFactory.Create(rmpScene.team_id, rmpScene.project_id, rmpScene.scene_id);
                    modifiedAssets.AddRange(await scenePersistence.SceneSyncing_LoadLocalModifiedSceneAssets());
                }
                catch (Exception exception)
                {
                    // A scene whose persistence cannot be opened or read is logged and skipped, so
                    // one broken scene does not hide the others.
                    _logger.Error(exception, "Failed to load local modifications for Project/Scene: {ProjectId} / {SceneId}", rmpScene.project_id, rmpScene.scene_id);
                }
            }

            var modifiedScenes = modifiedAssets.GroupBy(x => new { x.team_id, x.project_id, x.scene_id })
                .Select(grp => new SyncedScene(grp.Key.team_id, grp.Key.project_id, grp.Key.scene_id, SyncItemStatus.Pending,
                    grp.Select(asset => new SyncingSceneItem(asset, SyncItemStatus.Pending, Syncing.Pair.SyncPairStatus.ModifiedLocal))))
                .ToList();

            _logger.Debug("Found {count} local scenes to sync for team {team}", modifiedScenes.Count, teamId);

            return modifiedScenes;
        }

        /// <summary>
        /// Pushes local changes for every scene of a team that has them, one scene at a time,
        /// without the queue. Progress goes to the callback per finished scene: 4 scenes report
        /// 0.25, 0.5, 0.75 and 1.0, followed by the final 1.
        /// </summary>
        internal async Task SyncModifiedLocalScenes(GarmeDor.models.ValueObjects.TeamId teamId, List<GarmeDor.models.RmpScene> rmpScenes, Func<GarmeDor.models.ValueObjects.TeamId, GarmeDor.models.ValueObjects.ProjectId, GarmeDor.models.ValueObjects.SceneId, Task<FileAPI.Scene.SceneAPI>> localSceneAPIFactory, Action<float> reportSyncProgress)
        {
            scenes.Clear();
            // These scenes, with their pre-filled ModifiedLocal items, are in scenes before
            // syncing, so SyncSceneAssets finds and reuses them.
            scenes.AddRange(await GetLocalModifiedScenes(teamId, rmpScenes));

            onSyncingProgress?.Invoke(this, new SyncProgressEventArgs(0));

            if (scenes.Count > 0)
            {
                // Iterates over a copy, so nothing that changes scenes during a scene's sync
                // affects this loop.
                var scenesToSync = scenes.ToList();

                float syncProgress = 0;
                var syncStep = 1.0f / scenes.Count;
                foreach (var modifiedScene in scenesToSync)
                {
                    int tries = MAX_TRIES_COUNT;
                    bool retry = false;
                    do
                    {
                        retry = false;
                        // Each attempt builds a new local API and reloads the scene data, so a
                        // retry after a concurrency conflict works on current local state.
                        var localSceneAPI = await localSceneAPIFactory(modifiedScene.teamId, modifiedScene.projectId, modifiedScene.sceneId);
                        var localSceneData = await localSceneAPI.LoadSceneData(teamId, modifiedScene.projectId, modifiedScene.sceneId);

                        try
                        {
                            // No per-item progress is wanted here, so an empty reporter is passed,
                            // and remote changes never stop the push.
                            await SyncSceneData(modifiedScene, localSceneData, localSceneAPI, (_) => { }, false);
                        }
                        catch (FileAPI.Scene.Persistence.SQLiteOptimisticConcurrencyException)
                        {
                            // Same budget as the queue loop: up to 11 attempts. Any other
                            // exception ends the attempts for this scene, and the loop moves on to
                            // the next scene.
                            retry = tries-- > 0;
                        }
                        catch (Exception)
                        {
                        }

                    } while (retry);

                    syncProgress += syncStep;
                    reportSyncProgress(syncProgress);
                }
            }

            // Reports completion even when scenes is empty or some scenes failed.
            reportSyncProgress(1);

            _logger.Debug("Done syncing local scenes for Team: {team}", teamId);
        }
    }
}
