using Entities;
using Entities.Abstractions.Helper.IO;
using Entities.Animation.Actions.LiveActions;
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using static Entities.Events.LiveInputEvents;
using Entities.Persistence.IWorld;
using Entities.Persistence.Texture;
using EntitiesUserFunctions.Commands.CoilPro;
using EntityTypes.Enums;
using EntityTypes.Folders;
using EntityTypes.LiveInputFrames;
using BeldaRel;
using BeldaRel.models;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login;
using StudioRuntimes.Managers;
using StudioRuntimes.Syncing;
using StudioRuntimes.Utilities;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Entities.Helper;
using BeldaRel.ObjectPersistence;
using StudioRuntimes.Exceptions;
using Jalvorix.Configuration;
using DeviceLibrary.Interfaces;

namespace StudioRuntimes
{
    public class StudioRuntimeCore : IStudioRuntime, IDisposable
    {
        public ILoginAPI loginAPI { get; private set; }
        public ITeamAPI teamAPI { get; private set; }
        public IDashboardAPI dashboardAPI { get; private set; }

        public bool autoLoadUserDataOnLogin { get; internal set; } = true;
        public ICommercialManager CommercialManager => _commercialManager;
        public IInfoManager InfoManager => _infoManager;
        public IJalvorixDeviceManager JalvorixDeviceManager => _jalvorixDeviceManager;
        public IPresetsManager PresetsManager => _presetsManager;
        public IInputPairingManager InputPairingManager => _inputPairingManager;
        public IInternetConnectivityManager ConnectivityManager { get; }
        public SceneManager sceneManager { get; private set; }
        public SceneSyncing sceneSyncing => dashboardSyncing?.SceneSyncing;
        public TeamSyncing teamSyncing { get; private set; }
        public Session session { get; }
        public ReceiversManager receiversManager { get; }

        protected IScenePersistenceFactory ScenePersistenceFactory { get; private set; }
        protected DashboardSyncing dashboardSyncing { get; private set; }
        internal LocalTextureLibrary localTextureLibrary { get; private set; }
        internal TempPersistence tempPersistence { get; private set; }

        internal string persistentPath { get; }

        private readonly CommercialManager _commercialManager;
        private readonly InfoManager _infoManager;
        private readonly JalvorixDeviceManager _jalvorixDeviceManager;
        private readonly PresetsManager _presetsManager;
        private readonly InputPairingManager _inputPairingManager;
        private readonly IErrorReporter _errorReporter;

        protected ILogger Logger { get; }

        internal StudioRuntimeCore(ILogger logger, AuthEnvironment environment, string persistentPath,
            IWiFiManager wifiManager = null, IUSBManager usbManager = null,
            IInternetConnectivityManager internetConnectivityManager = null, IErrorReporter errorReporter = null)
        {
            Logger = logger.ForContext<StudioRuntimeCore>();

            this.persistentPath = persistentPath;
            localTextureLibrary = new LocalTextureLibrary(persistentPath, Logger);
            tempPersistence = new TempPersistence(persistentPath);

            session = new Session(logger, localTextureLibrary, tempPersistence, environment);

            receiversManager = new ReceiversManager(wifiManager, usbManager);

            if (receiversManager.WifiManager != null)
                receiversManager.WifiManager.onDataProcessed += WifiManagerOnDataProcessed;
            if (receiversManager.FaceCaptureReceiver != null)
                receiversManager.FaceCaptureReceiver.onDataProcessed += FaceCaptureReceiverOnDataProcessed;

            _commercialManager = new CommercialManager(logger, session,
                CommercialManagerHelper.IsPublicTestEnvironment(environment));
            _jalvorixDeviceManager = new JalvorixDeviceManager(logger, usbManager, wifiManager);
            ConnectivityManager = internetConnectivityManager ?? InternetConnectivityManager.CreateAndStart(1000);
            _infoManager = new InfoManager(Logger, session, ConnectivityManager);
            _presetsManager = new PresetsManager(Logger, CommercialManager);
            _inputPairingManager = new InputPairingManager(CommercialManager, JalvorixDeviceManager);
            _errorReporter = errorReporter;

            sceneManager = new SceneManager(Logger, session, tempPersistence, localTextureLibrary);
        }

        internal void InitializeAPIs(ITeamAPI teamAPI, IDashboardAPI dashboardAPI,
            IScenePersistenceFactory scenePersistenceFactory)
        {
            this.teamAPI = teamAPI;
            this.teamAPI.onTeamChanged += TeamAPI_onTeamChanged;
            _commercialManager.Initialize(teamAPI);
            _presetsManager.Initialize(teamAPI, loginAPI);

            this.dashboardAPI = dashboardAPI;
            dashboardAPI.onSceneDeleted += StudioData_onSceneDeleted;
            dashboardAPI.onProjectDeleted += DashboardAPI_onProjectDeleted;

            ScenePersistenceFactory = scenePersistenceFactory;
        }

        /// <summary>
        /// Dashboard Syncing can only be initializing once on the complete runtime lifecycle
        /// </summary>
        internal void InitializeSyncing(DashboardSyncing dashboardSyncing)
        {
            if (this.dashboardSyncing != null)
                throw new InvalidOperationException("DashboardSyncing must only initialize on start");

            this.dashboardSyncing = dashboardSyncing ?? throw new ArgumentNullException(nameof(dashboardSyncing));

            // Start listening to dashboard data changes
            StartListenToDashboardDataChanges();
        }

        /// <summary>
        /// Subscribe to remote changes for the active dashboard data
        /// </summary>
        internal void StartListenToDashboardDataChanges()
        {
            dashboardSyncing.StartListenToDataChanges(dashboardAPI);
            dashboardSyncing.RemoteChanged += DashboardSyncing_OnRemoteChanged;
        }

        internal void StopListenToDashboardDataChanges()
        {
            dashboardSyncing.StopListenToDataChanges(dashboardAPI);
            dashboardSyncing.RemoteChanged -= DashboardSyncing_OnRemoteChanged;
        }

        internal async Task SyncDashboard(TeamId teamId)
        {
            var shouldRefreshLocal = await dashboardSyncing.SyncDashboard(teamId);
            if (shouldRefreshLocal)
                await RefreshLocalDashboard(teamId);
        }

        internal async Task RefreshLocalDashboard(TeamId teamId)
        {
            if(teamAPI.selectedTeamId != teamId)
                return; // Team has changed, the new team has already been loaded
            
            await dashboardAPI.LoadData(teamId, null, true);
        }
        
        private async void DashboardSyncing_OnRemoteChanged(object sender, ChangesEventArgs e)
        {
            try
            {
                await RefreshLocalDashboard(e.TeamId);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, exception.Message);
            }
        }

        /// <summary>
        /// Team Syncing can only be initializing once on the complete runtime lifecycle
        /// </summary>
        internal void InitializeTeamSyncing(TeamSyncing teamSyncing)
        {
            if (this.teamSyncing != null)
                throw new InvalidOperationException("TeamSyncing must only initialize on start");

            this.teamSyncing = teamSyncing;
            this.teamSyncing?.StartListenToDataChanges();
        }

        

        /// <summary>
        /// Login Management can only be initializing once on the complete runtime lifecycle
        /// </summary>
        internal void InitializeLoginManager(ILoginAPI loginAPI)
        {
            if (this.loginAPI != null)
                throw new Exception("ILoginAPI must only initialize on start");

            this.loginAPI = loginAPI;
            this.loginAPI.onUserLoginSuccess += LoginAPI_onUserLoginSuccess;
            this.loginAPI.onUserLogout += LoginAPI_onUserLogout;
            this.loginAPI.onUserTokensUpdated += LoginAPI_onUserTokensUpdated;
        }

        public virtual void Dispose()
        {
            Logger.Information($"{GetType().Name} - Disposing");

            CancellationTokenSourceProvidersManager.CancelAndDisposeAll();

            loginAPI.onUserTokensUpdated -= LoginAPI_onUserTokensUpdated;
            loginAPI.onUserLoginSuccess -= LoginAPI_onUserLoginSuccess;
            loginAPI.onUserLogout -= LoginAPI_onUserLogout;
            loginAPI.Dispose();

            UnloadActiveScene();
            sceneManager.Dispose();

            session.Dispose();
            localTextureLibrary.Dispose();

            if (receiversManager.WifiManager != null)
                receiversManager.WifiManager.onDataProcessed -= WifiManagerOnDataProcessed;
            if (receiversManager.FaceCaptureReceiver != null)
                receiversManager.FaceCaptureReceiver.onDataProcessed -= FaceCaptureReceiverOnDataProcessed;

            receiversManager.Dispose();

            TaskHelper.DisposeAllActiveThreads();

            dashboardAPI.onSceneDeleted -= StudioData_onSceneDeleted;
            dashboardAPI.onProjectDeleted -= DashboardAPI_onProjectDeleted;

            teamAPI.onTeamChanged -= TeamAPI_onTeamChanged;
            teamAPI.Dispose();

            dashboardSyncing?.StopListenToDataChanges(dashboardAPI);
            dashboardAPI.Dispose();

            teamSyncing?.StopListenToDataChanges();
            teamSyncing?.Dispose();

            tempPersistence.ClearCache();
        }

        internal void ClearCache()
        {
            IOHelper.DeleteFolder(persistentPath, true);
        }

        private void LoginAPI_onUserLogout(object sender, StudioUser e)
        {
            OnUserLogout();
        }
        private async void LoginAPI_onUserLoginSuccess(object sender, StudioUser e)
        {
            try
            {
                await OnLoginSuccess();
            }
            catch (Exception exception)
            {
                Logger.Fatal(exception, "OnLoginSuccess failed");
                _errorReporter?.ReportError(exception);
            }
        }

        private void LoginAPI_onUserTokensUpdated(object sender, EventArgs args)
        {
            session.SetUserSession(loginAPI.userSession);
        }

        private void DashboardAPI_onProjectDeleted(object sender, RmpProject project)
        {
            IStudioScene activeScene = sceneManager.GetActiveIStudioScene();
            if (activeScene != null && project.project_id == activeScene.projectId)
                UnloadScene(activeScene.sceneId);
        }

        /// <summary>
        /// Performs all necessary steps to update all required data, from an already initialized team, for runtime proper functionality.
        /// </summary>
        protected virtual async void TeamAPI_onTeamChanged(object sender, TeamChangedEventArgs args)
        {
            try
            {
                await OnTeamChanged(args.Team.team_id);
            }
            catch (Exception exception)
            {
                Logger.Fatal(exception, "Failed to change team.");
            }
        }

        protected virtual async Task OnTeamChanged(TeamId teamId)
        {
            await UpdateSelectedTeam();
        }

        private void StudioData_onSceneDeleted(object sender, RmpScene scene)
        {
            UnloadScene(scene.scene_id);
        }

        /// <summary>
        /// This method unloads all active data (scene / dashboard) and loads everything related to the newly selected team (scene / dashboard)
        /// </summary>
        protected virtual async Task UpdateSelectedTeam()
        {
            var baseProgress = 0f;
            var taskPercentage = (1 - baseProgress) * 0.1f;
            var progressTask = new StudioRuntimeTask(
                title: "Updating selected team",
                taskId: StudioRuntimeTaskId.LoadingTeamData,
                0f, 20f);
            
            dashboardAPI.progressors.Add(progressTask);
            progressTask.Report(baseProgress);

            try
            {

                Logger.Information("Updating data for selected team: {TeamId}", teamAPI.selectedTeamId);

                UnloadAndClearDashboardData();

                if (teamSyncing != null)
                {
                    await teamSyncing.SyncTeamData(
                        loginAPI.user.userId,
                        teamAPI.selectedTeamId,
                        new Progress(progressTask.Report, baseProgress, taskPercentage));

                    baseProgress += taskPercentage;
                }

                await loginAPI.SetUserRole(teamAPI.teamData.teamMembers.First(x => x.userId == loginAPI.user.userId)
                    .role);

                baseProgress += taskPercentage;

                Logger.Information("User role in selected team set to: {UserRole}", loginAPI.user.role);

                _commercialManager.LoadSelectedTeamEntitlements();

                baseProgress += taskPercentage;

                await InfoManager.TryLoadPromoTiles(teamAPI.selectedTeamId);

                baseProgress += taskPercentage;

                _presetsManager.LoadPresets();

                baseProgress += taskPercentage;

                taskPercentage = (1 - baseProgress) * 0.5f;
                await dashboardAPI.LoadData(teamAPI.selectedTeamId, new Progress(progressTask.Report, baseProgress, taskPercentage), false);

                baseProgress += taskPercentage;

                await Sync(teamAPI.selectedTeamId, false, new Progress(progressTask.Report, baseProgress, taskPercentage));

                await TryLoadSampleScenesIfNotLoaded();

                dashboardAPI.RaiseDashboardDataLoaded();
                
            }
            finally
            {
                progressTask.Report(1);
                dashboardAPI.progressors.Remove(progressTask);
            }
        }

        public async Task<RmpScene> CopySampleScene(RmpScene rmpScene, TeamId teamId, IProgress<float> progress = null)
        {
            return await dashboardSyncing.CopySampleScene(rmpScene, teamId, dashboardAPI, progress);
        }

        public async Task<RmpScene> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IProgress<float> progress = null)
        {
            return await dashboardSyncing.CopySampleSceneToProject(teamId, projectId, rmpScene, dashboardAPI, progress);
        }

        protected async Task TryLoadSampleScenesIfNotLoaded()
        {
            if (dashboardAPI.IsSampleScenesLoaded())
                return;

            var stopwatchTimestamp = Stopwatch.GetTimestamp();
            try
            {
                if (ConnectivityManager.hasInternetConnectivity)
                {
                    var samples = await session.ListSampleScenes();
                    dashboardAPI.UpdateSampleScenes(samples);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to load samples scenes.");
            }
            finally
            {
                Logger.Information("Sample scenes loaded in {elapsedTime} ms",
                    (Stopwatch.GetTimestamp() - stopwatchTimestamp) * 1000d / Stopwatch.Frequency);
            }
        }

        /// <summary>
        /// This method performs a sync of the current dashboard data.
        /// This method must be called when the initial data has already been loaded and is about to show on the dashboard view.
        /// </summary>
        protected async Task Sync(TeamId teamId, bool runAsync, IProgress<float> progress)
        {
            if (dashboardSyncing == null || sceneSyncing == null || !ConnectivityManager.hasInternetConnectivity)
                return;

            var userId = loginAPI.user.userId;

            if (runAsync)
            {
                // Sync teams configurations (fingerprints, names, etc) without async, to not lock other operations
                teamSyncing.RequestSync(teamId, null, null);

                // Sync scenes & other dashboard data with async, to not lock other operations and let the user start to work locally as soon as possible
                dashboardSyncing.RequestSync(teamId, null, null, true);

                return;
            }

            await dashboardSyncing.SyncTeam(teamId, sceneSyncing,
                async (TeamId _, ProjectId projectId, SceneId sceneId) =>
                {
                    var scenePersistence = await ScenePersistenceFactory.Create(teamId, projectId, sceneId);

                    var sceneApi =
                        new SceneAPI(Logger, teamId, projectId, sceneId, scenePersistence, localTextureLibrary);
                    sceneApi.SetUserId(userId);
                    return sceneApi;
                }, RefreshLocalDashboard, progress);
        }

        private void UnloadAndClearDashboardData()
        {
            UnloadActiveScene();
            dashboardAPI.ClearData();
        }

        private async Task SelectLastSelectedOrDefaultTeam()
        {
            if (teamAPI.rootData.teams.Count == 0)
                throw new InvalidOperationException($"No teams found for user {loginAPI.user}");

            var teamId = teamAPI.rootData.GetSelectedTeamId(loginAPI.user.userId);
            if (teamId != null)
                teamId = teamAPI.rootData.teams.FirstOrDefault(x => x.team_id == teamId)?.team_id;
            if (teamId == null)
                teamId = teamAPI.rootData.teams.OrderByDescending(x => x.created_at)
                    .ThenBy(x => x.created_by == loginAPI.user.userId)
                    .First().team_id;

            teamAPI.SetLoggedInUser(loginAPI.user.userId);
            await teamAPI.SelectTeam(teamId);
        }

        protected virtual async Task OnLoginSuccess()
        {
            var progressTask = new StudioRuntimeTask(
                title: "Loading teams",
                taskId: StudioRuntimeTaskId.LoadingTeams,
                0f, 0f);
            
            dashboardAPI.progressors.Add(progressTask);

            try
            {
                var userId = loginAPI.user.userId;

                Logger.Information("User logged in: {userId}", userId);

                dashboardAPI.SetUserId(userId);

                teamAPI.SetLoggedInUser(loginAPI.user.userId);

                progressTask.Report(0.2f);

                if (loginAPI is not DummyLoginAPI)
                {
                    session.SetUserSession(loginAPI.userSession);

                    TaskHelper.FireAndForgetExecute(Task.Run(async () =>
                    {
                        var avatarByteArray = await session.GetCurrentUserAvatarByteArray();
                        await loginAPI.SetUserAvatar(avatarByteArray);
                    }));
                }

                if (autoLoadUserDataOnLogin)
                {
                    Logger.Information("Loading teams");

                    progressTask.Report(0.6f);
                    await teamSyncing.SyncTeams(f => progressTask.Report(0.6f + 0.2f * f));

                    var teams = await teamAPI.LoadTeams();

                    Logger.Information("Loaded {teams} teams", teams.Count);

                    progressTask.Report(0.9f);
                    await SelectLastSelectedOrDefaultTeam();

                    if (loginAPI is not DummyLoginAPI)
                    {
                        if (ConnectivityManager.hasInternetConnectivity)
                            await session.SubscribeAll(teamAPI.selectedTeamId);
                    }
                }
            }
            finally
            {
                dashboardAPI.progressors.Remove(progressTask);
            }
        }


        protected virtual void OnUserLogout()
        {
            UnloadAndClearDashboardData();
            _commercialManager.DeInitialize();
        }

        public virtual async Task<StudioScene> OpenScene(TeamId teamId, ProjectId projectId, SceneId sceneId,
            StudioRuntimeTask progressor = null, bool sync = true)
        {
            if (teamAPI.selectedTeamId != teamId)
                throw new TeamMismatchException(teamAPI.selectedTeamId, teamId);

            if (sceneManager.activeSceneId == sceneId)
                return sceneManager.GetActiveStudioScene();

            var scene = dashboardAPI.dashboardData.projectScenes[projectId].Find(x => x.scene_id == sceneId) ??
                        throw new SceneNotFoundException(sceneId);



            var scenePersistence = await ScenePersistenceFactory.Create(teamId, projectId, sceneId);
            var sceneAPI = new SceneAPI(Logger, teamId, projectId, sceneId, scenePersistence, localTextureLibrary);
            sceneAPI.SetUserId(loginAPI.user.userId);

            dashboardAPI?.Attach(sceneAPI);

            if (sceneSyncing != null)
            {
                sceneSyncing.AttachEvents(sceneAPI, teamId, projectId, sceneId);

                var JoinProgressor = sync
                    ? new SyncProgress(e => { progressor?.Report(e.Percent, e.Title); }, offset: 0.05f, scale: 0.8f)
                    : null;
                var job = sceneSyncing.RequestSync(sceneAPI, teamId, projectId, sceneId, syncNow: true, stopOnRemoteChanges: false,
                    JoinProgressor);

                try
                {
                    if (sync)
                    {
                        await job.EnqueuedTask;
                    }
                }
                catch { }
            }

            UnloadScene(sceneManager.activeSceneId);

            progressor?.Report(progressor.CurrentProgress, "Loading scene");
            var openSceneProgressor = sync
                ? new Progress(f => { progressor?.Report(f); }, offset: 0.85f, scale: 0.15f)
                : new Progress(f => { progressor?.Report(f); }, offset: 0, scale: 1f);

            var openedScene = await sceneManager.OpenScene(sceneAPI, openSceneProgressor);

            openedScene.world.onLiveInput += AddLiveInputAssets;
            openedScene.world.onFinishRecording += AddRecordedAssets;
            openedScene.world.OnLiveActorClipAddCoil += World_OnLiveActorClipAddCoil;
            

            return openedScene;
        }

        public void UnloadActiveScene()
        {
            var studioScene = sceneManager.GetActiveStudioScene();
            if (studioScene != null)
                UnloadScene(sceneManager.activeSceneId);
        }

        public virtual bool UnloadScene(SceneId sceneId)
        {
            if (sceneId == null)
                return false;

            var scene = sceneManager.GetSceneFromId(sceneId);
            if (scene == null)
                return false;

            if (scene.world != null)
            {
                scene.world.onLiveInput -= AddLiveInputAssets;
                scene.world.onFinishRecording -= AddRecordedAssets;
                scene.world.OnLiveActorClipAddCoil -= World_OnLiveActorClipAddCoil;
            }

            sceneManager.UnloadScene(sceneId);

            if (scene.sceneAPI != null)
            {
                dashboardAPI?.Detach(scene.sceneAPI);

                sceneSyncing?.DetachEvents(scene.sceneAPI);
            }

            return true;
        }

        private async void AddLiveInputAssets(object sender, LiveInputAssetsEventArg liveInputAssets)
        {
            try
            {
                var createSceneAssetTask = sceneManager.GetActiveStudioScene().CreateSceneElement(liveInputAssets.liveInputEntity, RmpAssetType.Live_Input);
                var createActionTask = sceneManager.GetActiveStudioScene().CreateSceneElement(liveInputAssets.liveInputAction, RmpAssetType.Action);
                await Task.WhenAll(createSceneAssetTask, createActionTask);

                Logger.Information(liveInputAssets.liveInputEntity.name + " connected");
            }
            catch (Exception e)
            {
                Logger.Fatal(e, "Failed to add live input assets.");
            }
            finally
            {
                liveInputAssets.Set();
            }
        }

        private async void AddRecordedAssets(object sender, RecordingAssetsEventArg recordingAssets)
        {
            try
            {
                ISceneElement recordedClip = recordingAssets.NewClip;
                var scene = sceneManager.GetActiveStudioScene();
                var assetType = recordedClip is Entities.Animation.ClipPlayer.ClipGroup? RmpAssetType.ClipGroup : RmpAssetType.Take;
                var recordingContext = recordingAssets.RecordingContext as RecordingContext;
                StudioFolder folder = recordingContext != null ? scene.FindFolderById(recordingContext.FolderId, FolderCategory.Animations) : null;
                
#if DEBUG
                Console.WriteLine("recordingAssets.newClips: " + recordedClip?.ToString());
#endif

                await scene.CreateSceneElement(recordedClip, assetType, folder);
            }
            catch (Exception e)
            {
                Logger.Fatal(e, "Failed to add recorded assets.");
            }
            finally
            {
                recordingAssets.Set();
            }
        }

        private void World_OnLiveActorClipAddCoil(object sender, LiveActorClipAddCoilEventArg e)
        {
            try
            {
                var liveActorClipAddCoilCommand = new LiveActorClipAddCoilCommand(e.LiveClip, e.CoilRootEntity, e.CoilLiveAction);

                sceneManager.GetActiveStudioScene().Do(liveActorClipAddCoilCommand, true);
            }
            catch (Exception exception)
            {
                Logger.Fatal(exception, "Failed to add coil pro to the live actor clip.");
            }
        }
        
        private void FaceCaptureReceiverOnDataProcessed(
            object sender,
            DataTransportResult<FaceFrame> faceFrame)
        {
            sceneManager.GetActiveIStudioScene()?.world?.TrySyncLiveInputFaceCaptureFrame(ref faceFrame.data);
        }
        
        private void WifiManagerOnDataProcessed(
            object sender,
            DataTransportResult<SensorHubFrame> sensorHubFrame)
        {
            sceneManager.GetActiveIStudioScene()?.world?.TrySyncLiveInputHubFrame(ref sensorHubFrame.data);
        }
    }
}
