/*
 * Keeps a team's local and remote dashboard stores in step, first projects and then the scenes
 * inside each project, and also fetches and stores scene thumbnails. Sync requests from
 * RequestSync or the local service's onSyncRequested event go into a queue. A one-shot timer,
 * restarted on every request, drains the queue in SyncTimerCallback under a static lock. The
 * callback groups jobs by dashboard API and team, runs SyncDashboard with retries on
 * optimistic-concurrency conflicts, and then hands scene work to SceneSyncing. A dashboard pass
 * fills syncingItems from pending local pairs, reloads remote data, and applies each pair's status
 * to the side that must change. StartListenToDataChanges has to run first, because it creates the
 * timer that queued requests depend on.
 */
using Entities.Abstractions;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Helper;
using Jalvorix.Configuration;
using BeldaRel;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Managers;
using StudioRuntimes.Syncing.Pair;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Serves both as the dashboard syncer and as the scene asset downloader. The constructor
    /// passes the instance to SceneSyncing.SetDashboardSyncingInstance, and the timer callback
    /// later calls back into that same SceneSyncing.
    /// </summary>
    public sealed class DashboardSyncing : IDashboardSyncing, ISceneAssetDownloader
    {
        /// <summary>
        /// Worked count: tries starts at 10 and the retry check is tries-- &lt;= 0, so it throws
        /// only when tries is already 0. That allows the first attempt plus 10 retries, 11
        /// SyncDashboard calls in all.
        /// </summary>
        private const int MAX_TRIES_COUNT = 10;
        private readonly ILogger _logger;

        /// <summary>
        /// These factories are invoked again at each use and never cached here. Each operation
        /// therefore works with whatever IDashboardAPI the factory returns at that moment.
        /// </summary>
        private readonly Func<IDashboardAPI> _remoteDashboardServiceFactory;
        private readonly Func<IDashboardAPI> _localDashboardServiceFactory;
        private readonly Func<TeamId, ProjectId, SceneId, Task<StudioRuntimes.FileAPI.Scene.SceneAPI>> _localSceneAPIFactory;
        private readonly IInternetConnectivityManager _connectivityManager;
        private readonly ICommercialManager _commercialManager;
        /// <summary>
        /// Created disarmed by StartProcessSceneQueue. ResetSyncTimer only sets a due time with
        /// period -1, so each request pushes the single firing back. With a delay of 5000ms,
        /// requests at 0ms and 3000ms make it fire once, at 8000ms.
        /// </summary>
        private Timer _syncTimer;
        /// <summary>
        /// Whether this is non-null is what marks listening as active. Start and Stop both check
        /// it, which makes repeated calls to either one do nothing.
        /// </summary>
        private CancellationTokenSource _syncCancellationTokenSource;

        /// <summary>
        /// Raised only by the timer callback, and only for a job group whose DashboardAPI key is
        /// null and whose pass reported remote changes.
        /// </summary>
        public event EventHandler<ChangesEventArgs> RemoteChanged;
        public event EventHandler onSyncingStarted;
        public event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        public event EventHandler<SyncingDashboardCompletedArgs> onSyncingCompleted;

        public SceneSyncing SceneSyncing { get; }

        /// <summary>
        /// Shared per-item status list for projects (Scene null) and scenes. Each dashboard pass
        /// clears it. Completed items are removed unless the KeepSceneAfterSync flag is set, so
        /// Skipped and Failed items stay visible until the next pass.
        /// </summary>
        public EventList<SyncingDashboardItem> syncingItems { get; } = new EventList<SyncingDashboardItem>();

        /// <summary>
        /// Filled by RequestSync, possibly from several threads. Only the timer callback drains it,
        /// while it holds s_syncingLockObject.
        /// </summary>
        private readonly ConcurrentQueue<SyncDashboardQueueData> _syncQueue = new ConcurrentQueue<SyncDashboardQueueData>();

        /// <summary>
        /// Defaults to 5000ms. The constructor may replace it from settings, using the field's own
        /// name as the key.
        /// </summary>
        private readonly int _syncDelayInMilliseconds = 5000;

        /// <summary>
        /// Static, so it is shared by every instance. Only one timer callback in the process can
        /// run a sync pass at a time.
        /// </summary>
        private static readonly object s_syncingLockObject = new object();

        /// <summary>
        /// Holds only downloads that are still in flight, keyed by scene id. Finished tasks are
        /// removed by the callers that awaited them.
        /// </summary>
        private readonly ConcurrentDictionary<SceneId, Task<byte[]>> _currentSceneThumbnailDownloadingTasks = new ConcurrentDictionary<SceneId, Task<byte[]>>();

        public DashboardSyncing(
            ILogger logger,
            SceneSyncing sceneSyncing,
            Func<IDashboardAPI> remoteDashboardServiceFactory,
            Func<IDashboardAPI> localDashboardServiceFactory,
            Func<TeamId, ProjectId, SceneId, Task<StudioRuntimes.FileAPI.Scene.SceneAPI>> localSceneAPIFactory,
            IInternetConnectivityManager connectivityManager,
            ICommercialManager commercialManager,
            ISettings settings = null)
        {
            _logger = logger.ForContext<DashboardSyncing>();
            SceneSyncing = sceneSyncing;

            _remoteDashboardServiceFactory = remoteDashboardServiceFactory;
            _localDashboardServiceFactory = localDashboardServiceFactory;
            _localSceneAPIFactory = localSceneAPIFactory;
            _connectivityManager = connectivityManager;
            _commercialManager = commercialManager;
            // With no settings the default stays. The lookup key is the literal field name
            // "_syncDelayInMilliseconds", which nameof produces.
            _syncDelayInMilliseconds = settings?.GetValue(nameof(_syncDelayInMilliseconds), _syncDelayInMilliseconds) ?? _syncDelayInMilliseconds;

            SceneSyncing.SetDashboardSyncingInstance(this);
        }

        public async Task<byte[]> GetThumbnailForScene(RmpScene scene)
        {
            _logger.Verbose(
                "GetThumbnailForScene for {TeamId}, {ProjectId} and {SceneId} with {LastModified}",
                scene.team_id,
                scene.project_id,
                scene.scene_id,
                scene.thumbnail_last_modified);

            // Concurrent callers for the same scene id get the same stored task and await one
            // download. The key ignores thumbnail_last_modified, so a caller with a newer
            // timestamp joins a download that is already running. Under contention
            // ConcurrentDictionary may invoke the factory more than once, but every caller
            // receives the one task that was stored.
            Task<byte[]> downloadAndDecodeThumbnailTask = _currentSceneThumbnailDownloadingTasks.GetOrAdd(
                scene.scene_id,
                _ => DownloadThumbnailAndDecodeIntoJpg(scene));

            try
            {
                // Null when neither source provided a thumbnail or the download method failed.
                // That method logs its own errors and returns null instead of throwing.
                var thumbnailJpgByteArray = await downloadAndDecodeThumbnailTask;

                _logger.Verbose(
                    "Done task for {TeamId}, {ProjectId} and {SceneId} with {LastModified} with result {ArrayLength}",
                    scene.team_id,
                    scene.project_id,
                    scene.scene_id,
                    scene.thumbnail_last_modified,
                    thumbnailJpgByteArray?.Length);

                return thumbnailJpgByteArray;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to download thumbnail for scene {SceneId}", scene.scene_id);
                throw;
            }
            finally
            {
                // Every awaiting caller removes the entry, and TryRemove accepts a key that is
                // already gone. A request that arrives after the first caller finishes starts a
                // fresh download rather than reusing the result.
                _currentSceneThumbnailDownloadingTasks.TryRemove(
                    scene.scene_id, out _);
            }
        }

        public async Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(SceneId sceneId, ProjectId projectId, TeamId teamId, byte[] buffer)
        {
            // The local store is always written first, and its result is what the caller receives
            // when the remote step is skipped or fails.
            var result = await _localDashboardServiceFactory().UploadSceneThumbnailAsync(teamId, projectId, sceneId, buffer);

            // The remote upload is attempted only when the team's entitlements allow syncing and
            // the connectivity manager reports internet access.
            if (_commercialManager.GetSelectedTeamEntitlementsOrDefault().DisableSyncing || !_connectivityManager.hasInternetConnectivity)
            {
                return result;
            }

            try
            {
                // On success the remote service's result replaces the local one. On failure the
                // exception is logged at Information level and the local result is returned.
                result = await _remoteDashboardServiceFactory().UploadSceneThumbnailAsync(teamId, projectId, sceneId, buffer);
            }
            catch (Exception e)
            {
                _logger.Information(e, "Failed to upload scene thumbnail");
            }

            return result;
        }

        private async Task<byte[]> DownloadThumbnailAndDecodeIntoJpg(RmpScene scene)
        {
            try
            {
                (bool success, byte[] thumbnail) result = (false, null);

                // Remote is tried first only when syncing is enabled and the machine is online.
                // Otherwise result stays (false, null), which sends control to the local branch
                // below.
                if (!_commercialManager.GetSelectedTeamEntitlementsOrDefault().DisableSyncing &&
                    _connectivityManager.hasInternetConnectivity)
                {
                    // try download from remote
                    var remoteDashboardApi = _remoteDashboardServiceFactory
                        .Invoke();
                    result = await TryDownloadThumbnail(
                        remoteDashboardApi,
                        scene.team_id,
                        scene.project_id,
                        scene.scene_id
                    );
                }

                var localDashboardApi = _localDashboardServiceFactory();

                // Only one source is read. A remote hit is copied into the local store, and a
                // remote miss falls back to the local store, with no remote retry.
                if (result.success)
                {
                    // save a local copy when can be downloaded from online
                    await localDashboardApi.UploadSceneThumbnailAsync(scene.team_id, scene.project_id, scene.scene_id,
                        Convert.FromBase64String(Encoding.UTF8.GetString(result.thumbnail)));
                }
                else
                {
                    // try download from local
                    result = await TryDownloadThumbnail(
                        localDashboardApi,
                        scene.team_id,
                        scene.project_id,
                        scene.scene_id,
                        false);
                }

                // Both paths return the payload as downloaded, passed through the same helper, so
                // callers get the same form whichever source answered.
                return result.success ? WebUtilities.DecodeBase64ByteArrayToByteArray(result.thumbnail) : null;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to download thumbnail.");
            }

            return null;
        }

        /// <summary>
        /// Two steps against the given dashboard: resolve the scene's thumbnail URL, then download
        /// it with a token from CancellationTokenSourceProvidersManager. Success means the download
        /// returned non-null bytes. Any exception is logged as a warning and turned into (false,
        /// null), so callers never see it.
        /// </summary>
        private async Task<(bool, byte[])> TryDownloadThumbnail(
            IDashboardAPI dashboard,
            TeamId teamId, ProjectId projectId, SceneId sceneId, bool remote = true)
        {
            try
            {
                var thumbnailUrl = await dashboard.GetThumbnailURLForScene(teamId, projectId, sceneId);

                var thumbnailBase64AsByteArray = await CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken(
                    tokenSource => dashboard.DownloadFileFromUrlAsync(teamId, thumbnailUrl, tokenSource.Token));

                return (thumbnailBase64AsByteArray is not null, thumbnailBase64AsByteArray);
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Failed to download thumbnail from remote.");
            }

            return (false, null);
        }

        /// <summary>
        /// Creating the token source comes first, so a second call returns before it can subscribe
        /// OnSyncRequested twice.
        /// </summary>
        internal void StartListenToDataChanges(IDashboardAPI studioLocalDashboardService)
        {
            if (_syncCancellationTokenSource is not null)
            {
                return;
            }

            _syncCancellationTokenSource = new CancellationTokenSource();
            // Creates the disarmed timer. Until this has run, ResetSyncTimer finds no timer and
            // RequestSync only enqueues.
            StartProcessSceneQueue(_syncCancellationTokenSource.Token);

            studioLocalDashboardService.onSyncRequested += OnSyncRequested;
        }

        /// <summary>
        /// Undoes the subscription and disposes the token source, so a later Start call sets
        /// everything up again.
        /// </summary>
        internal void StopListenToDataChanges(IDashboardAPI studioLocalDashboardService)
        {
            if (_syncCancellationTokenSource is null)
            {
                return;
            }

            studioLocalDashboardService.onSyncRequested -= OnSyncRequested;

            _syncCancellationTokenSource.Cancel();
            _syncCancellationTokenSource.Dispose();
            _syncCancellationTokenSource = null;
        }

        /// <summary>
        /// Fills syncingItems from local data alone, using the single-argument CheckSyncingStatus,
        /// before any remote data is loaded. The later project and scene steps then also pick up
        /// items that the two-sided comparison does not return as pairs.
        /// </summary>
        private void PopulateLocalSyncItems(IDashboardAPI localDashboardService)
        {
            syncingItems.Clear();

            // Projects
            var pairs = SyncingHelper.CheckSyncingStatus(localDashboardService.dashboardData.projects);
            foreach (var pair in pairs)
            {
                var project = (RmpProject)pair.GetAsset();
                // Project items are unique per project_id. A second pair for the same project is
                // ignored.
                if (syncingItems.Any(x => x.Project.project_id == project.project_id))
                {
                    continue;
                }

                syncingItems.Add(new SyncingDashboardItem(project, null, SyncItemStatus.Pending, pair.status));
            }

            // Scenes
            foreach (var project in localDashboardService.dashboardData.projects)
            {
                var scenePairs = SyncingHelper.CheckSyncingStatus(localDashboardService.dashboardData.projectScenes[project.project_id]);
                foreach (var pair in scenePairs)
                {
                    var scene = (RmpScene)pair.GetAsset();
                    // Scene items are unique per project_id and scene_id together. Project-level
                    // items have a null Scene, so they never match here.
                    if (syncingItems.Any(x => x.Project.project_id == scene.project_id && x.Scene?.scene_id == scene.scene_id))
                    {
                        continue;
                    }

                    syncingItems.Add(new SyncingDashboardItem(project, scene, SyncItemStatus.Pending, pair.status));
                }
            }
        }

        /// <summary>
        /// Splits overall progress into halves: the dashboard pass maps to 0–0.5 and scene syncing
        /// to 0.5–1. For example, a dashboard value of 0.6 reports 0.3, and a scene value of 0.4
        /// reports 0.7. When syncing is disabled it returns before reporting any progress. Any
        /// other failure is logged and progress still ends at 1.
        /// </summary>
        public async Task SyncTeam(TeamId teamId, SceneSyncing sceneSyncing, Func<TeamId, ProjectId, SceneId, Task<StudioRuntimes.FileAPI.Scene.SceneAPI>> localSceneAPIFactory, Func<TeamId, Task> refreshLocalDashboard, IProgress<float> progress)
        {
            if (_commercialManager.GetSelectedTeamEntitlementsOrDefault().DisableSyncing) return;

            var sw = new Stopwatch();
            sw.Start();

            progress?.Report(0f);

            try
            {
                _logger.Information("Start syncing for team {team}", teamId);
                onSyncingProgress?.Invoke(this, new SyncProgressEventArgs("Syncing Team", 0f));

                var localDashboardService = _localDashboardServiceFactory();
                // Loads local data explicitly, because SyncDashboardImpl expects an already loaded
                // local service and does not load it itself.
                await localDashboardService.LoadData(teamId);

                var remoteDashboardService = _remoteDashboardServiceFactory();
                var hasRemoteChanges = await SyncDashboardImpl(teamId, localDashboardService, remoteDashboardService,
                                                   e =>
                                                   {
                                                       progress?.Report(0.5f * e.Percent);
                                                       onSyncingProgress?.Invoke(this, new SyncProgressEventArgs("Syncing Team Dashboard", 0.5f * e.Percent));
                                                   });

                // The caller's refresh runs only when the dashboard pass reported remote changes
                // and a callback was supplied.
                if (hasRemoteChanges && refreshLocalDashboard is not null)
                {
                    await refreshLocalDashboard(teamId);
                }

                progress?.Report(0.5f);
                // Runs after the dashboard pass, so the scene list it reads reflects projects and
                // scenes created or updated there.
                await SyncModifiedLocalScenes(localDashboardService, teamId, sceneSyncing, localSceneAPIFactory,
                    (f) =>
                    {
                        progress?.Report(0.5f + 0.5f * f);
                        onSyncingProgress?.Invoke(this, new SyncProgressEventArgs("Syncing Team Scenes", 0.5f + 0.5f * f));
                    });
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to sync for team {team}", teamId);
            }

            progress?.Report(1f);
            onSyncingProgress?.Invoke(this, new SyncProgressEventArgs("Syncing Team", 1f));

            sw.Stop();
            _logger.Information("Syncing done for team: {team} in {elapsedTime}ms", teamId, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// A null service means a fresh one from the factory, loaded for the team. A service passed
        /// in is used as it is and is not reloaded. The timer callback passes its group's
        /// DashboardAPI key, which is null for event-driven requests.
        /// </summary>
        internal async Task<bool> SyncDashboard(TeamId teamId, IDashboardAPI localDashboardService = null)
        {
            if (localDashboardService is null)
            {
                localDashboardService = _localDashboardServiceFactory();
                await localDashboardService.LoadData(teamId); // flush local cache
            }

            var remoteDashboardService = _remoteDashboardServiceFactory();

            return await SyncDashboardImpl(teamId, localDashboardService, remoteDashboardService,
                e =>
                {
                    onSyncingProgress?.Invoke(this, new SyncProgressEventArgs(e.Title ?? "Syncing Dashboard", e.Percent));
                });
        }

        /// <summary>
        /// The order of steps matters. Local items are gathered first, then remote data is
        /// reloaded, then projects are synced before scenes, because scene syncing looks up each
        /// scene's project in the local project list. Progress maps projects to 0–0.5 and scenes to
        /// 0.5–1. Returns the remote-change flag accumulated so far even when a step fails.
        /// </summary>
        private async Task<bool> SyncDashboardImpl(TeamId teamId, IDashboardAPI localDashboardService, IDashboardAPI remoteDashboardService, Action<SyncProgressEventArgs> reportProgress)
        {
            var hasRemoteChanges = false;

            Exception theException = null;

            try
            {
                RaiseSyncingStarted(EventArgs.Empty);

                reportProgress(new SyncProgressEventArgs(0f));

                _logger.Information("Start dashboard syncing for team {team}", teamId);

                PopulateLocalSyncItems(localDashboardService);

                await remoteDashboardService.LoadData(teamId); // flush online cache

                hasRemoteChanges |= await SyncProjects(teamId, localDashboardService, remoteDashboardService,
                    e => reportProgress(new SyncProgressEventArgs(e.Title, 0.5f * e.Percent)));

                hasRemoteChanges |= await SyncProjectScenes(teamId, localDashboardService, remoteDashboardService,
                    e => reportProgress(new SyncProgressEventArgs(e.Title, 0.5f + 0.5f * e.Percent)));
            }
            catch (SQLiteOptimisticConcurrencyException)
            {
                throw;
            }
            catch (Exception e)
            {
                theException = e;
                _logger.Error(e, "An error has occurred while syncing for team {team}", teamId);
            }
            finally
            {
                reportProgress(new SyncProgressEventArgs(1f));
                RaiseSyncingCompleted(new SyncingDashboardCompletedArgs(theException));

                _logger.Information("Dashboard syncing done for team {team}", teamId);
            }

            return hasRemoteChanges;
        }

        /// <summary>
        /// Flattens every scene of every project into one list, and SceneSyncing decides which of
        /// them need work.
        /// </summary>
        private async Task SyncModifiedLocalScenes(IDashboardAPI localDashboardService, TeamId teamId, SceneSyncing sceneSyncing, Func<TeamId, ProjectId, SceneId, Task<StudioRuntimes.FileAPI.Scene.SceneAPI>> localSceneAPIFactory, Action<float> reportSyncProgress)
        {
            var sceneToCheckForSync = localDashboardService.dashboardData.projectScenes.Values.SelectMany(x => x).ToList();
            await sceneSyncing.SyncModifiedLocalScenes(teamId, sceneToCheckForSync, localSceneAPIFactory, reportSyncProgress);
        }

        /// <summary>
        /// The pair status selects which side is written. NewLocal and the two Local states write
        /// to remote; NewOnline and the two Online states write to local. Deleted states are pushed
        /// as ordinary updates of the asset from the side where the deletion happened. UpToDate and
        /// PermanentlyDeletedOnline return true without the timestamp step. Returns false, which
        /// callers turn into Skipped, when a create yields null.
        /// </summary>
        private async Task<bool> SyncProjectPair(TeamId teamId, SyncingPair<RmpAssetBase> pair, IDashboardAPI localDashboardService, IDashboardAPI remoteDashboardService)
        {
            RmpProject rmpProject = null;

            switch (pair.status)
            {
                default:
                case SyncPairStatus.Invalid:
                    // Invalid and any status not listed end here. The exception is caught per item
                    // by SyncProjects and marks that item Failed.
                    throw new InvalidOperationException();

                case SyncPairStatus.UpToDate:
                    return true;

                case SyncPairStatus.NewLocal:
                    rmpProject = await remoteDashboardService.CreateProject(teamId, pair.localAsset as RmpProject, false);
                    break;

                case SyncPairStatus.NewOnline:
                    rmpProject = await localDashboardService.CreateProject(teamId, pair.onlineAsset as RmpProject, false);
                    break;

                case SyncPairStatus.DeletedLocal:
                case SyncPairStatus.ModifiedLocal:
                    rmpProject = pair.localAsset as RmpProject;
                    await remoteDashboardService.UpdateProject(teamId, rmpProject, false);
                    break;

                case SyncPairStatus.DeletedOnline:
                case SyncPairStatus.ModifiedOnline:
                    rmpProject = pair.onlineAsset as RmpProject;
                    await localDashboardService.UpdateProject(teamId, rmpProject, false);
                    break;

                case SyncPairStatus.PermanentlyDeletedOnline:
                    rmpProject = (RmpProject)pair.localAsset;
                    await localDashboardService.PermanentlyDeleteProject(rmpProject);
                    return true;
            }

            if (rmpProject is null)
            {
                return false;
            }

            // After any write, the local copy, looked up by ID, is stamped with the synced asset's
            // last_modified and saved locally, so both sides' versions are recorded for later
            // comparisons.
            var localRmpProject = localDashboardService.dashboardData.projects.Find(x => x.ID == rmpProject.ID);
            localRmpProject.localSyncTimestamp = rmpProject.last_modified;
            await localDashboardService.UpdateProject(teamId, localRmpProject, false);

            return true;
        }

        /// <summary>
        /// Compares local and remote projects keyed by project_id.Value; ToDictionary throws on a
        /// duplicate key. Then it works through every project-level item, including those added by
        /// PopulateLocalSyncItems. An item with a matching pair is synced through SyncProjectPair,
        /// and one without a pair is consolidated by stamping its local record with its own
        /// last_modified.
        /// </summary>
        private async Task<bool> SyncProjects(TeamId teamId, IDashboardAPI localDashboardService, IDashboardAPI remoteDashboardService, Action<SyncProgressEventArgs> reportSyncProgress)
        {
            var hasRemoteChanges = false;

            var localProjects = localDashboardService.dashboardData.projects.ToDictionary(x => x.project_id.Value);
            var remoteProjects = remoteDashboardService.dashboardData.projects.ToDictionary(x => x.project_id.Value);

            var syncingPairs = SyncingHelper.CheckSyncingStatus(localProjects, remoteProjects);

            float progress = 0f;
            reportSyncProgress(new SyncProgressEventArgs("Syncing Projects", progress));

            foreach (var syncingPair in syncingPairs)
            {
                var project = (RmpProject)syncingPair.GetAsset();
                if (syncingItems.Any(x => x.Project.project_id == project.project_id))
                {
                    continue;
                }

                syncingItems.Add(new SyncingDashboardItem(project, null, SyncItemStatus.Pending, syncingPair.status));
            }

            var projects = syncingItems.Where(x => x.Project is not null && x.Scene is null).ToArray();
            // With no project items this is 1f/0, which is float Infinity rather than an
            // exception. The loop does not run, and the final report still sends 1.
            float projectStep = 1f / projects.Length;

            for (int i=0;i<projects.Length;i++)
            {
                var syncingItem = projects[i];

                syncingItem.SetStatus(SyncItemStatus.InProgress);

                // A project from another team is marked Failed and not written to either side.
                if (syncingItem.Project.team_id != teamId) // this should never happen as we call SyncDashboard with a specific teamId when called remotely
                {
                    _logger.Fatal("Team mismatch. Project team for {ProjectId} is {projectTeamId}, active team is {TeamId}", syncingItem.Project.project_id, syncingItem.Project.team_id, teamId);
                    syncingItem.SetStatus(SyncItemStatus.Failed);
                }
                else
                {
                    try
                    {
                        var status = SyncItemStatus.Completed;

                        // Links the item back to its pair by comparing the asset ID with the
                        // project id value.
                        var pairIndex = syncingPairs.FindIndex(x => x.GetAsset().ID == syncingItem.Project.project_id.Value);
                        if (pairIndex != -1)
                        {
                            var pair = syncingPairs[pairIndex];

                            _logger.Verbose("Syncing project {ProjectId} with name {ProjectName} and pair status {PairStatus} in team {TeamId}", syncingItem.Project.project_id, syncingItem.Project.name, pair.status, syncingItem.Project.team_id);

                            status = await SyncProjectPair(teamId, pair, localDashboardService, remoteDashboardService)
                                         ? SyncItemStatus.Completed
                                         : SyncItemStatus.Skipped;

                            // Only pairs that the pair itself flags as online changes set the flag
                            // that callers use to refresh or raise RemoteChanged.
                            hasRemoteChanges |= pair.IsOnlineChange;
                        }
                        else
                        {
                            _logger.Verbose("Consolidating Project: {@Project}", syncingItem.Project);

                            // A project item missing from the local dictionary throws here, and
                            // the generic catch below marks it Failed.
                            var localRmpProject = localProjects[syncingItem.Project.project_id.Value];
                            localRmpProject.localSyncTimestamp = localRmpProject.last_modified;
                            await localDashboardService.UpdateProject(teamId, localRmpProject, false);
                        }

                        syncingItem.SetStatus(status);

                        // Skipped and Failed items, and Completed ones when the flag is set, stay
                        // in syncingItems until the next pass clears it.
                        if (status == SyncItemStatus.Completed && !FeatureFlags.NewSyncingFramework.KeepSceneAfterSync)
                        {
                            syncingItems.Remove(syncingItem);
                        }
                    }
                    catch (SQLiteOptimisticConcurrencyException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error syncing project {ProjectId} with name {ProjectName} in team {TeamId}", syncingItem.Project.project_id, syncingItem.Project.name, syncingItem.Project.team_id);
                        syncingItem.SetStatus(SyncItemStatus.Failed, e);
                    }
                }

                progress += projectStep;
                reportSyncProgress(new SyncProgressEventArgs(progress));
            }

            reportSyncProgress(new SyncProgressEventArgs(1f));
            return hasRemoteChanges;
        }

        /// <summary>
        /// Mirrors SyncProjectPair for scenes, with two differences. NewOnline creates the local
        /// scene with isSystemOperation set to true. PermanentlyDeletedOnline deletes nothing here;
        /// it only stamps the local scene's timestamp below.
        /// </summary>
        private async Task<bool> SyncProjectScenePair(TeamId teamId, SyncingPair<RmpAssetBase> pair, IDashboardAPI localDashboardService, IDashboardAPI remoteDashboardService)
        {
            var onlineScene = pair.onlineAsset as RmpScene;
            var localScene = pair.localAsset as RmpScene;
            RmpScene rmpScene = null;

            switch (pair.status)
            {
                default:
                case SyncPairStatus.Invalid:
                    throw new InvalidOperationException($"Not in the correct status: {pair.status}");

                case SyncPairStatus.UpToDate:
                    return true;

                case SyncPairStatus.NewLocal:
                    rmpScene = await remoteDashboardService.CreateScene(teamId, localScene.project_id, localScene);
                    break;

                case SyncPairStatus.NewOnline:
                    rmpScene = await localDashboardService.CreateScene(teamId, onlineScene.project_id, onlineScene, isSystemOperation: true);
                    break;

                case SyncPairStatus.DeletedLocal:
                case SyncPairStatus.ModifiedLocal:
                    await remoteDashboardService.UpdateScene(teamId, localScene, false);
                    rmpScene = localScene;
                    break;

                case SyncPairStatus.DeletedOnline:
                case SyncPairStatus.ModifiedOnline:
                    await localDashboardService.UpdateScene(teamId, onlineScene, false);
                    rmpScene = onlineScene;
                    break;

                case SyncPairStatus.PermanentlyDeletedOnline:
                    rmpScene = localScene;
                    break;
            }

            if (rmpScene is null)
            {
                return false;
            }

            // The local scene is looked up under the synced scene's own project_id. For NewLocal
            // this is the scene the remote service returned.
            var localRmpScene = localDashboardService.dashboardData.projectScenes[rmpScene.project_id].Find(x => x.scene_id == rmpScene.scene_id);

            localRmpScene.localSyncTimestamp = rmpScene.last_modified;

            // Saves under the scene's own team_id rather than the teamId argument.
            await localDashboardService.UpdateScene(localRmpScene.team_id, localRmpScene, false);

            return true;
        }

        /// <summary>
        /// The precondition is that both sides have the same number of project entries, and every
        /// local project key must exist in the local project list and in the remote projectScenes.
        /// Breaking it throws InvalidOperationException, which SyncDashboardImpl logs without
        /// retrying.
        /// </summary>
        private async Task<bool> SyncProjectScenes(TeamId teamId, IDashboardAPI localDashboardService, IDashboardAPI remoteDashboardService, Action<SyncProgressEventArgs> reportSyncProgress)
        {
            if (localDashboardService.dashboardData.projectScenes.Count != remoteDashboardService.dashboardData.projectScenes.Count)
                throw new InvalidOperationException("ProjectScenes is out of sync");

            var hasRemoteChanges = false;

            float progress = 0f;
            // Each project gets an equal share of 0–1 however many scenes it has. For example,
            // with two projects each one covers 0.5.
            float projectStep = 1f / localDashboardService.dashboardData.projectScenes.Count;

            reportSyncProgress(new SyncProgressEventArgs(progress));

            foreach (var projectId in localDashboardService.dashboardData.projectScenes.Keys)
            {
                var rmpProject = localDashboardService.dashboardData.projects.Find(x => x.project_id == projectId);
                if (rmpProject is null)
                {
                    throw new InvalidOperationException($"Project {projectId} not found");
                }

                // Both dictionaries are keyed by scene_id.Value, so a duplicate scene id within
                // one project throws before any scene of that project is synced.
                var syncingPairs = SyncingHelper.CheckSyncingStatus(
                    localDashboardService.dashboardData.projectScenes[projectId].ToDictionary(x => x.scene_id.Value),
                    remoteDashboardService.dashboardData.projectScenes[projectId].ToDictionary(x => x.scene_id.Value));

                foreach (var syncingPair in syncingPairs)
                {
                    var scene = (RmpScene)syncingPair.GetAsset();
                    if (syncingItems.Any(x => x.Project.project_id == scene.project_id && x.Scene?.scene_id == scene.scene_id))
                    {
                        continue;
                    }

                    syncingItems.Add(new SyncingDashboardItem(rmpProject, scene, SyncItemStatus.Pending, syncingPair.status));

                }

                // Covers both the pairs just added and the scenes that PopulateLocalSyncItems
                // added for this project earlier.
                var scenes = syncingItems.Where(x => x.Scene is not null && x.Scene.project_id == projectId).ToArray();
                float itemStep = 1f / scenes.Length;

                for (int i = 0; i < scenes.Length ; i++)
                {
                    var syncingItem = scenes[i];
                    try
                    {
                        syncingItem.SetStatus(SyncItemStatus.InProgress);

                        var status = SyncItemStatus.Completed;

                        // Same pair lookup as for projects, matching on the scene id value.
                        var pairIndex = syncingPairs.FindIndex(x => x.GetAsset().ID == syncingItem.Scene.scene_id.Value);
                        if (pairIndex != -1)
                        {
                            var pair = syncingPairs[pairIndex];

                            _logger.Verbose("Syncing Scene: {SceneId}, Name: {SceneName}, ProjectId: {ProjectId}, Team: {TeamId}, Item: {@syncingItem}, Pair: {@pair}",
                                syncingItem.Scene.scene_id, syncingItem.Scene.name, syncingItem.Scene.project_id, syncingItem.Scene.team_id, syncingItem, pair);

                            status = await SyncProjectScenePair(teamId, pair, localDashboardService, remoteDashboardService)
                                         ? SyncItemStatus.Completed
                                         : SyncItemStatus.Skipped;

                            hasRemoteChanges |= pair.IsOnlineChange;
                        }
                        else
                        {
                            _logger.Verbose("Consolidating Scene: {SceneId}, Name: {SceneName}, ProjectId: {ProjectId}, Team: {TeamId}, Item: {@syncingItem}",
                                syncingItem.Scene.scene_id, syncingItem.Scene.name, syncingItem.Scene.project_id, syncingItem.Scene.team_id, syncingItem);

                            // A scene with no pair is consolidated by stamping its local record
                            // with its own last_modified.
                            var localRmpScene = localDashboardService.dashboardData.projectScenes[projectId].Find(x => x.scene_id == syncingItem.Scene.scene_id);
                            localRmpScene.localSyncTimestamp = localRmpScene.last_modified;

                            await localDashboardService.UpdateScene(localRmpScene.team_id, localRmpScene, false);
                        }

                        syncingItem.SetStatus(status);

                        if (status == SyncItemStatus.Completed && !FeatureFlags.NewSyncingFramework.KeepSceneAfterSync)
                        {
                            syncingItems.Remove(syncingItem);
                        }
                    }
                    catch (SQLiteOptimisticConcurrencyException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error syncing Project/Scene {ProjectId} / {SceneId}", syncingItem.Scene.project_id, syncingItem.Scene.scene_id);
                        syncingItem.SetStatus(SyncItemStatus.Failed, e);
                    }

                    // Reports before counting the current item. For example, with four scenes in
                    // the first of two projects the reports are 0, 0.125, 0.25 and 0.375, and the
                    // project's end, 0.5, is reached only through the progress increment after the
                    // loop.
                    reportSyncProgress(new SyncProgressEventArgs(progress + projectStep * (i * itemStep)));
                }

                progress += projectStep;
            }

            reportSyncProgress(new SyncProgressEventArgs(1f));
            return hasRemoteChanges;
        }

        /// <summary>
        /// Period -1 makes the timer fire once. Calling this again restarts the countdown, and
        /// before listening starts it does nothing because the timer is null.
        /// </summary>
        internal void ResetSyncTimer(int syncDelayInMilliseconds)
        {
            _syncTimer?.Change(syncDelayInMilliseconds, -1);
        }

        private void StartProcessSceneQueue(CancellationToken cancellationToken)
        {
            // Due time -1 creates the timer disarmed. It first fires only after RequestSync or the
            // busy path in the callback calls ResetSyncTimer.
            _syncTimer = new Timer(SyncTimerCallback, this, -1, -1);
        }

        /// <summary>
        /// Runs on a timer thread and blocks on every async call with GetResult. It takes the
        /// static lock, drains the queue in batches until it is empty, syncs each group's
        /// dashboard, requests scene syncs, and finally runs SceneSyncing's own timer work before
        /// releasing the lock.
        /// </summary>
        private static void SyncTimerCallback(object state)
        {
            if (!(state is DashboardSyncing self))
            {
                return;
            }

            if (self._commercialManager.GetSelectedTeamEntitlementsOrDefault().DisableSyncing)
                return;

            // Does not wait for the lock. When another pass holds it, the timer is re-armed and
            // the callback returns, so the queued requests are handled by a later firing.
            if (!Monitor.TryEnter(s_syncingLockObject))
            {
                // syncing already in progress, re-queueing...
                self.ResetSyncTimer(self._syncDelayInMilliseconds);
                self._logger.Debug("Dashboard Syncing in progress resetting timer.");

                return;
            }

            try
            {
            do
            {
                var syncJobs = new List<SyncDashboardQueueData>();
                try
                {
                    // The queue is emptied into syncJobs first, so requests that arrive during the
                    // pass wait for the next loop turn.
                    while (!self._syncQueue.IsEmpty)
                    {
                        if (self._syncQueue.TryDequeue(out var item))
                        {
                            syncJobs.Add(item);
                        }
                    }

                    // continue inside a do-while goes straight to the loop condition. This batch
                    // is not synced, and the loop ends unless new requests arrived in the
                    // meantime.
                    if (self._connectivityManager?.hasInternetConnectivity == false)
                    {
                        self._logger.Debug("No internet connectivity skipping dashboard sync for now.");
                        continue;
                    }

                    // Collapses repeated requests into one pass per (DashboardAPI, team) pair. For
                    // example, three requests for team A with no API and one for team B lead to
                    // two SyncDashboard calls.
                    var dashboardGroups = syncJobs
                        .GroupBy(x => (x.DashboardAPI, x.teamId));

                    foreach (var dashboardGroup in dashboardGroups)
                    {
                        var (dashboardAPI, teamId) = dashboardGroup.Key;
                        try
                        {
                            var completed = false;
                            var tries = MAX_TRIES_COUNT;

                            // Optimistic concurrency conflicts are retried without delay, up to
                            // MAX_TRIES_COUNT more times. After that, or on any other exception,
                            // every job in the group fails.
                            while (!completed)
                            {
                                try
                                {
                                    var hasRemoteChanges = self.SyncDashboard(teamId, dashboardAPI).GetAwaiter().GetResult();
                                    // Only groups with a null DashboardAPI raise RemoteChanged.
                                    // Jobs queued with an explicit DashboardAPI do not.
                                    if (hasRemoteChanges && dashboardAPI is null && self.RemoteChanged is not null)
                                    {
                                        self.RemoteChanged(self, new ChangesEventArgs(teamId));
                                    }

                                    completed = true;

                                }
                                catch (SQLiteOptimisticConcurrencyException ex)
                                {
                                    if (tries-- <= 0)
                                        throw;

                                    self._logger.Warning(ex, "Failed to sync dashboard team:{TeamId} retrying ...", teamId);
                                }
                            }

                            // Every job in the group, not only the first, is completed with the
                            // single shared outcome. A null Job is skipped.
                            dashboardGroup
                                .ToList()
                                .ForEach(x => x.Job?.SetResult());
                        }
                        catch (Exception ex)
                        {
                            self._logger.Error(ex, "Failed to sync dashboard for Team: {@teamId}", dashboardGroup.Key);
                            dashboardGroup
                                .ToList()
                                .ForEach(x => x.Job?.SetException(ex));
                        }
                    }

                    // Sync modified Scenes
                    var modifiedScenes = syncJobs
                                         .Where(x => x.TriggerSceneSync)
                                         .GroupBy(x => new { x.teamId, x.projectId, x.sceneId });

                    foreach (var gScene in modifiedScenes)
                    {
                        var syncKey = gScene.Key;
                        if (syncKey.projectId is not null && syncKey.sceneId is not null)
                        {
                            // An already attached scene API is preferred, and the factory creates
                            // one only when none is attached.
                            var scene = self.SceneSyncing.TryGetAttachedSceneAPI(syncKey.teamId, syncKey.projectId, syncKey.sceneId) ??
                                        self._localSceneAPIFactory(syncKey.teamId, syncKey.projectId, syncKey.sceneId).GetAwaiter().GetResult();

                            self.SceneSyncing.RequestSync(scene, syncKey.teamId, syncKey.projectId, syncKey.sceneId);
                        }
                        else if (syncKey.projectId is null && syncKey.sceneId is null)
                        {
                            var localDashboardService = self._localDashboardServiceFactory();
                            // The local data is reloaded so the scene list includes changes the
                            // dashboard pass just made.
                            localDashboardService.LoadData(syncKey.teamId).GetAwaiter().GetResult();

                            var rmpScenes = localDashboardService.dashboardData.projectScenes.Values
                                                                 .SelectMany(x => x)
                                                                 .ToList();

                            var syncedScenes = self.SceneSyncing.GetLocalModifiedScenes(syncKey.teamId, rmpScenes).GetAwaiter().GetResult();
                            foreach (var sceneData in syncedScenes)
                            {
                                var scene = self.SceneSyncing.TryGetAttachedSceneAPI(sceneData.teamId, sceneData.projectId, sceneData.sceneId) ??
                                            self._localSceneAPIFactory(sceneData.teamId, sceneData.projectId, sceneData.sceneId).GetAwaiter().GetResult();

                                self.SceneSyncing.RequestSync(scene, syncKey.teamId, sceneData.projectId, sceneData.sceneId);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    self._logger.Error(ex, "An error has occurred while syncing dashboard data.");
                    syncJobs
                        .ToList()
                        .ForEach(x => x.Job?.SetException(ex));
                }
            }
            while (!self._syncQueue.IsEmpty);

            // The scene timer work runs while the dashboard lock is still held, so it never
            // overlaps a dashboard pass. The lock is released even if it throws.
            SceneSyncing.SyncTimerCallbackAsync(self.SceneSyncing).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Caught here, as an exception leaving a timer callback would end the process.
                self._logger.Error(ex, "An error has occurred while syncing.");
            }
            finally
            {
            Monitor.Exit(s_syncingLockObject);
            }
        }

        /// <summary>
        /// Subscriber exceptions are logged and not propagated, so a failing handler cannot
        /// interrupt a pass.
        /// </summary>
        private void RaiseSyncingStarted(EventArgs args)
        {
            try
            {
                onSyncingStarted?.Invoke(this, args);
            }
            catch (Exception e)
            {
                _logger.WithSourceInfo().Error(e, "Failed to delegate 'onSyncingStarted'");
            }
        }

        /// <summary>
        /// Same guard as RaiseSyncingStarted. It is called from SyncDashboardImpl's finally block,
        /// so a throwing handler there cannot replace the pass's own outcome.
        /// </summary>
        private void RaiseSyncingCompleted(SyncingDashboardCompletedArgs args)
        {
            try
            {
                onSyncingCompleted?.Invoke(this, args);
            }
            catch (Exception e)
            {
                _logger.WithSourceInfo().Error(e, "Failed to delegate 'onSyncingCompleted'");
            }
        }

        /// <summary>
        /// When syncing is disabled nothing is queued. Otherwise the job is enqueued before the
        /// timer is restarted, so a firing that is already imminent still sees it.
        /// </summary>
        public void RequestSync(TeamId teamId, ProjectId projectId, SceneId sceneId, bool triggerSceneSync, DashboardAPI dashboardAPI = null)
        {
            if (_commercialManager.GetSelectedTeamEntitlementsOrDefault().DisableSyncing) return;

            var item = new SyncDashboardQueueData(dashboardAPI, teamId, projectId, sceneId, triggerSceneSync);
            _syncQueue.Enqueue(item);

            ResetSyncTimer(_syncDelayInMilliseconds);
        }

        private void OnSyncRequested(object sender, RaiseSyncEventArgs e)
        {
            // Passes no DashboardAPI, so these jobs group under a null key: SyncDashboard loads a
            // fresh local service for them, and they may raise RemoteChanged.
            RequestSync(e.team_id, e.project_id, e.scene_id, e.TriggerSceneSync);
        }

        internal async Task<RmpScene> CopySampleScene(RmpScene rmpScene, TeamId teamId, IDashboardAPI localDashboardService, IProgress<float> progress = null)
        {
            // Passes a null project id through to the remote copy call, which then chooses the
            // destination project; the result reports it as destination_project.
            return await CopySampleSceneToProjectImpl(teamId, null, rmpScene, localDashboardService, progress);
        }

        internal async Task<RmpScene> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IDashboardAPI localDashboardService, IProgress<float> progress = null)
        {
            return await CopySampleSceneToProjectImpl(teamId, projectId, rmpScene, localDashboardService, progress);
        }

        /// <summary>
        /// The remote side does the copy. The remote data is reloaded, and the new project, if it
        /// is not yet local, and then the new scene are pulled in as NewOnline pairs, which also
        /// stamps their local timestamps. Progress steps through 0.1, 0.4, 0.7 and 1. The scene is
        /// returned as found in the local data afterward.
        /// </summary>
        private async Task<RmpScene> CopySampleSceneToProjectImpl(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IDashboardAPI localDashboardService, IProgress<float> progress = null)
        {
            progress?.Report(0.1f);

            var remoteDashboardService = _remoteDashboardServiceFactory();

            var copiedResults = await remoteDashboardService.CopySampleSceneToProject(teamId, projectId, rmpScene);
            await remoteDashboardService.LoadData(teamId); // flush online cache

            progress?.Report(0.4f);

            // This check runs after the remote copy, so a failed check throws with the copy
            // already made remotely.
            if (!CopiedSampleSceneIsValid(copiedResults))
                throw new Exception("Copied sample scene did not validate");

            // The project is created locally first, because the scene step looks up the local
            // scene list under the project's id.
            if (localDashboardService.dashboardData.projects.Find(x => x.project_id == copiedResults.destination_project.project_id) is null)
            {
                await SyncProjectPair(teamId, new SyncingPair<RmpAssetBase>(null, copiedResults.destination_project, SyncPairStatus.NewOnline), localDashboardService, remoteDashboardService);
            }

            progress?.Report(0.7f);

            await SyncProjectScenePair(teamId, new SyncingPair<RmpAssetBase>(null, copiedResults.destination_scene, SyncPairStatus.NewOnline), localDashboardService, remoteDashboardService);

            progress?.Report(1f);

            return localDashboardService
                   .dashboardData
                   .projectScenes[copiedResults.destination_scene.project_id]
                   .Find(x => x.scene_id == copiedResults.destination_scene.scene_id);
        }

        /// <summary>
        /// Only checks that both destination fields are present; nothing else in the result is
        /// inspected.
        /// </summary>
        private static bool CopiedSampleSceneIsValid(RmpCopySampleAssetsResult result)
        {
            if (result.destination_project is null) return false;
            if (result.destination_scene is null) return false;
            return true;
        }
    }
}
