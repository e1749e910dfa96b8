/*
 * Builds the studio runtime on top of the shared core. It starts remote device listening, the
 * command API server, the trigger message server and the SonyGolem input plugin, and sets up the
 * asset downloaders, the incident manager and a queued scheduler for export jobs. Export options
 * and advanced API commands are checked against the selected team's entitlements. Each opened
 * scene is attached to the command, trigger and SonyGolem channels, and an unloaded scene is
 * detached from them. Connectivity changes switch remote subscriptions on or off. The motion
 * library and sync framework are created lazily by explicit calls, and Dispose tears everything
 * down, revoking this device first.
 */
using CliWrap;
using Entities.Abstractions.Remote;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Connection.Receivers;
using Entities.Extensions;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Persistence.Notifications;
using Entities.Persistence.Statistics;
using EntitiesExporters.Export;
using EntitiesExporters.FbxSdkWrapper;
using EntitiesRemote;
using EntitiesUserFunctions.Commands;
using EntityTypes.CommandApiTypes;
using InputDeviceSonyGolem.World;
using Polly;
using Jalvorix.Configuration;
using BeldaRel;
using BeldaRel.Interfaces;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using GarmeDor.models.auth;
using Serilog;
using StudioRuntimes.CommandAPI;
using StudioRuntimes.CommandAPI.Commands;
using StudioRuntimes.Exceptions;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Managers;
using StudioRuntimes.JalvorixDevices;
using StudioRuntimes.Syncing;
using StudioRuntimes.TriggerMessages;
using StudioRuntimes.Utilities;
using Studio.LiveStreamFrames;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using DeviceLibrary.Interfaces;
using TaskManagement;
using TaskManagement.Schedulers;
using Newtonsoft.Json;
using EntitiesExporters;

namespace StudioRuntimes
{
    public class StudioRuntime : StudioRuntimeCore
    {
        #region Private Constants
        /// <summary>
        /// Handed to RemoteApiDeviceManager in the constructor, which starts listening on it right
        /// away.
        /// </summary>
        const int DEVICE_BROADCAST_LISTENING_PORT = 55506;
        /// <summary>
        /// Folder name passed to the library asset downloader when it is constructed.
        /// </summary>
        const string MOLIB_EXPORT_FOLDER = "MotionLibrary";
        #endregion

        #region Private Fields
        /// <summary>
        /// These three are created in the constructor and exposed only through the interface
        /// properties below.
        /// </summary>
        private readonly BeldaRel.LibraryAssetDownloader _libraryAssetDownloader = default;
        private readonly RemoteApiDeviceManager _remoteDeviceManager = default;        
        private readonly IncidentManager _incidentManager = default;
        #endregion

        #region Public Fields
        /// <summary>
        /// Built from the auth environment in the constructor, and all of the URL getter methods
        /// delegate to it.
        /// </summary>
        public readonly JalvorixUrls jalvorixUrls;
        #endregion

        #region Public Properties
        /// <summary>
        /// Stays null until InitializeMotionLibrary runs, which is why Dispose uses a
        /// null-conditional call on it.
        /// </summary>
        public MotionLibraryManager motionLibraryManager { get; private set; } = default;
        /// <summary>
        /// Returns the base dashboardSyncing object, so scene asset downloads and dashboard sync
        /// share one instance.
        /// </summary>
        public ISceneAssetDownloader sceneAssetDownloader => dashboardSyncing;
        public ILibraryAssetDownloader libraryAssetDownloader => _libraryAssetDownloader;
        public IRemoteApiDeviceManager remoteDeviceManager => _remoteDeviceManager;
        public IIncidentManager incidentManager => _incidentManager;
        /// <summary>
        /// Stays null until InitializeSyncFrameworkManager runs.
        /// </summary>
        public ISyncFrameworkManager syncFrameworkManager { get; private set; } = default;

        // IO RELATED
        internal CommandAPIServer commandApiServer { get; }
        internal TriggerMessagesServer triggerMessages { get; }
        internal SonyGolemInputPlugin sonyGolemInputPlugin { get; }
        /// <summary>
        /// Every job accepted by ScheduleExportTask is queued here.
        /// </summary>
        public ITaskScheduler exportClipScheduler { get; private set; } = default;
        /// <summary>
        /// Evaluated on every access and null unless teamAPI is a DeviceLimitTeamAPI, so each
        /// caller checks it for null.
        /// </summary>
        public IDeviceLimitManager deviceLimitManager => (teamAPI as DeviceLimitTeamAPI)?.deviceLimitManager;
        #endregion

        #region Export Option Validator Instances

        /// <summary>
        /// Each entry pairs a predicate, a reset function and a message. The predicate passes when
        /// the team holds the entitlement or the option already has its restricted value. The list
        /// is used in two ways: ScheduleExportTask rejects an export with the first failing
        /// message, and ResetExportOptionsToActiveTeamEntitlementsDefaults rewrites every failing
        /// option. For example, without AccessExportAdvancedOptions a framerate of 60 fails the
        /// framerate check and resets to 30. The framerate check is effectively exact equality, so
        /// 29.97 also fails.
        /// </summary>
        private readonly List<ExportOptionValidator> _exportOptionsValidators = new List<ExportOptionValidator>
        {
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportAdvancedFileFormats || o.Format == ExportFormats.FBX,
		        (ref ExportOptions options) => options.Format = ExportFormats.FBX,
		        $"Only the <b>{EntitiesExporters.Helper.ExportOptionAttributeHelper.GetExportOptionInfo(ExportFormats.FBX).Name}</b> file format is available"),
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportSkeletonPresetOverrides || o.SkeletonPreset != ExportSkeletonPreset.Use_Preset_From_Mocap_Source,
		        (ref o) => o.SkeletonPreset = ExportSkeletonPreset.NotSelected,
		        $"Skeleton preset overrides are not available"),
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportAdvancedOptions || o.FbxFileFormat == FBXFileFormat.Binary,
		        (ref o) => o.FbxFileFormat = FBXFileFormat.Binary,
		        $"Only the <b>{FBXFileFormat.Binary.GetDescription()}</b> FBX file format is available"),
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportAdvancedOptions || o.FbxFileVersion == FBXFileVersion.FBX_2020,
		        (ref o) => o.FbxFileVersion = FBXFileVersion.FBX_2020,
		        $"Only the <b>{FBXFileVersion.FBX_2020}</b> FBX file version is available"),
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportAdvancedOptions || Math.Abs(o.Framerate - 30) < double.Epsilon,
		        (ref o) => o.Framerate = 30,
		        $"Only <b>{30:F0} fps</b> is available"),
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportAdvancedOptions || o.ExportReferencePose,
		        (ref o) => o.ExportReferencePose = true,
		        $"Only <b>Export reference pose</b> set to ON is available"),
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportAdvancedOptions || !o.ExtractRootMotion,
		        (ref o) => o.ExtractRootMotion = false,
		        $"Only <b>Extract root motion</b> set to OFF is available"),
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportAdvancedOptions || o.StartAnimationAtTimeZero,
		        (ref o) => o.StartAnimationAtTimeZero = true,
		        $"Only <b>Use Clip start time as time zero</b> set to ON is available"),
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportAdvancedOptions || !o.ExportInbetweenShapes,
		        (ref o) => o.ExportInbetweenShapes = false,
		        $"Only <b>Inbetween Blendshapes</b> set to OFF is available"),
	        new ExportOptionValidator(
		        (o, e) => e.AccessExportAdvancedOptions || o.UseConstKeyReducer,
		        (ref o) => o.UseConstKeyReducer = true,
		        $"Only <b>Constant Key Reducer</b> set to ON is available")
        };

        #endregion

        #region internal class ExportOptionValidator

        /// <summary>
        /// Holds one entitlement rule for export options: a check, a way to restore the permitted
        /// value, and the message shown when the check fails.
        /// </summary>
        internal class ExportOptionValidator
        {
            public string Message { get; }

            /// <summary>
            /// The ref parameter lets the reset write back into the caller's variable, which the
            /// public reset method depends on.
            /// </summary>
            internal delegate void ResetValueFunc(ref ExportOptions options);

            private readonly Func<ExportOptions, IPlanEntitlements, bool> _validatorFunc;
            private readonly ResetValueFunc _resetValueFunc;

            public ExportOptionValidator(Func<ExportOptions, IPlanEntitlements, bool> validatorFunc,
	            ResetValueFunc resetValueFunc, string message)
            {
	            // A null delegate throws here at construction, so Validate and ResetValue never
	            // meet a null delegate. A null message is not rejected.
	            _validatorFunc = validatorFunc ?? throw new ArgumentNullException(nameof(validatorFunc));
	            _resetValueFunc = resetValueFunc ?? throw new ArgumentNullException(nameof(resetValueFunc));
	            Message = message;
            }

            /// <summary>
            /// Returns true when the options are allowed for the given entitlements.
            /// </summary>
            public bool Validate(ExportOptions options, IPlanEntitlements entitlements) =>
	            _validatorFunc.Invoke(options, entitlements);

            public void ResetValue(ref ExportOptions options)
            {
	            _resetValueFunc.Invoke(ref options);
            }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// The base constructor runs first, so session and tempPersistence are set before the asset
        /// downloader uses them. Remote device listening starts immediately. Incidents are
        /// subscribed here only when online at construction. Otherwise the connectivity handler
        /// subscribes later, and only if a user is signed in and a team is selected.
        /// </summary>
        internal StudioRuntime(ILogger logger, AuthEnvironment environment, string persistentPath, DeviceLibrary.Interfaces.IWiFiManager wifiManager = null, DeviceLibrary.Interfaces.IUSBManager usbManager = null, IInternetConnectivityManager internetConnectivityManager = null, IErrorReporter errorReporter = default) : base(logger, environment, persistentPath, wifiManager, usbManager, internetConnectivityManager, errorReporter)
        {
            commandApiServer = new CommandAPIServer();
            triggerMessages = new TriggerMessagesServer(logger);
            sonyGolemInputPlugin = new SonyGolemInputPlugin(logger);

            _remoteDeviceManager = new RemoteApiDeviceManager(logger, DEVICE_BROADCAST_LISTENING_PORT);
            // These handlers forward to the face capture receiver and are removed again in
            // Dispose.
            _remoteDeviceManager.onDeviceConnected += OnFaceDeviceAppConnected;
            _remoteDeviceManager.onDeviceDisconnected += OnFaceDeviceAppDisconnected;
            _remoteDeviceManager.StartListening();

            jalvorixUrls = new JalvorixUrls(environment);

            // Removed in Dispose before ConnectivityManager itself is disposed.
            ConnectivityManager.onInternetConnectivityChanged += ConnectivityManager_onInternetConnectivityChanged;

            _libraryAssetDownloader = new BeldaRel.LibraryAssetDownloader(session, tempPersistence, MOLIB_EXPORT_FOLDER);

            _incidentManager = new IncidentManager(logger, environment);
            if (ConnectivityManager.hasInternetConnectivity)
                _incidentManager.SubscribeToIncidents();

            exportClipScheduler = new QueueTaskScheduler(logger);
        }

        /// <summary>
        /// Forwards the device connection event to the face capture receiver of receiversManager.
        /// </summary>
        private void OnFaceDeviceAppConnected(object sender, DeviceConnectionUpdateArgs args)
        {            
            receiversManager.FaceCaptureReceiver.OnFaceDeviceAppConnected(args);
        }

        private void OnFaceDeviceAppDisconnected(object sender, DeviceConnectionUpdateArgs args)
        {
            receiversManager.FaceCaptureReceiver.OnFaceDeviceAppDisconnected(args);
        }
        #endregion Constructror

        #region Public Methods

        /// <summary>
        /// Runs once: later calls return early, and their logger and environment arguments are
        /// ignored.
        /// </summary>
        public void InitializeMotionLibrary(ILogger logger, AuthEnvironment environment = AuthEnvironment.Live)
        {
            if (motionLibraryManager != null)
                return;

            motionLibraryManager = new MotionLibraryManager(logger, session, libraryAssetDownloader, environment);
        }

        /// <summary>
        /// The early return also ensures the notifier handlers below are attached only once, so a
        /// remote change never triggers duplicate sync requests.
        /// </summary>
        public void InitializeSyncFrameworkManager()
        {
            if (syncFrameworkManager != null)
                return;

            syncFrameworkManager = new SyncFrameworkManager(
            Logger,
                teamSyncing,
                dashboardSyncing,
                sceneSyncing,
                ConnectivityManager,
                loginAPI,
                teamAPI);
            session.notifier.onProjectChanged += Notifier_onProjectChanged;
            session.notifier.onSceneChanged += Notifier_onSceneChanged;
        }

        /// <summary>
        /// Order matters. The device is revoked first, while teamAPI and the selected team are
        /// still available. The async revoke runs on a pool thread and is blocked on, so disposal
        /// waits for it. A failure is only logged, so the teardown still continues.
        /// </summary>
        public override void Dispose()
        {
	        if (deviceLimitManager != null)
	        {
		        Task.Run(async () =>
		        {
			        try
			        {
				        await deviceLimitManager.RevokeCurrentDevice(teamAPI.selectedTeamId);
			        }
			        catch (Exception ex)
			        {
				        Logger.Warning(ex, "Failed to revoke device.");
			        }
		        }).GetAwaiter().GetResult();
	        }

	        // The base teardown runs after the revoke and before the local IO objects are
	        // released.
	        base.Dispose();

            // IO
            _remoteDeviceManager.StopListening();
            _remoteDeviceManager.onDeviceConnected -= OnFaceDeviceAppConnected;
            _remoteDeviceManager.onDeviceDisconnected -= OnFaceDeviceAppDisconnected;

            commandApiServer.Dispose();
            triggerMessages.Dispose();

            // Detaches the world before disposing the plugin, just as an unloaded scene is
            // detached.
            sonyGolemInputPlugin.SetWorld(null, null);
            sonyGolemInputPlugin.Dispose();

            // Unsubscribed before disposal so the handler cannot run against a disposed runtime.
            ConnectivityManager.onInternetConnectivityChanged -= ConnectivityManager_onInternetConnectivityChanged;
            ConnectivityManager.Dispose();
            remoteDeviceManager.StopListening();
            CommercialManager.Dispose();
            _incidentManager.Dispose();

            // Null-conditional because the motion library exists only after
            // InitializeMotionLibrary has run.
            motionLibraryManager?.Dispose();
            libraryAssetDownloader?.Dispose();
            exportClipScheduler.Dispose();
        }

        /// <summary>
        /// The base logout runs first, then the device revoke. An exception from either is logged
        /// and not rethrown, and a failing base logout skips the revoke.
        /// </summary>
        protected override void OnUserLogout()
        {
	        try
	        {
		        base.OnUserLogout();

		        if (deviceLimitManager != null)
		        {
			        Task.Run(async () =>
			        {
				        await deviceLimitManager.RevokeCurrentDevice(teamAPI.selectedTeamId);
			        }).GetAwaiter().GetResult();
		        }
	        }
	        catch (Exception ex)
	        {
		        Logger.Error(ex, "Failed to log out user.");
	        }
        }

        /// <summary>
        /// dashboardSyncing may be null, in which case the change is only logged. A scene change
        /// requests a sync of that one scene, with the flag set to true.
        /// </summary>
        private void Notifier_onSceneChanged(object sender, RmpScene e)
        {
            Logger.Information("Remote scene:{sceneName} changed. Requesting sync.", e.name);
            dashboardSyncing?.RequestSync(e.team_id, e.project_id, e.scene_id, true);
        }

        /// <summary>
        /// A project change passes a null scene id and false, asking for a sync at project level.
        /// </summary>
        private void Notifier_onProjectChanged(object sender, RmpProject e)
        {
            Logger.Information("Remote project:{sceneName} changed. Requesting sync.", e.name);
            dashboardSyncing?.RequestSync(e.team_id, e.project_id, null, false);
        }

        /// <summary>
        /// Walks every validator in order and resets each option that fails. Unlike
        /// ScheduleExportTask, it corrects all violations, not only the first. For example, a team
        /// with no advanced entitlements asking for ASCII FBX at 60 fps gets Binary and 30 fps back
        /// through the ref parameter.
        /// </summary>
        public void ResetExportOptionsToActiveTeamEntitlementsDefaults(ref ExportOptions options)
        {
	        var entitlements = CommercialManager.GetSelectedTeamEntitlementsOrDefault();
	        foreach (var validator in _exportOptionsValidators)
	        {
                if (!validator.Validate(options, entitlements))
                    validator.ResetValue(ref options);
	        }
        }
        
        /// <summary>
        /// Checks entitlements before any persistence work, so a rejected export creates nothing. A
        /// null job from the scene is reported through onTaskCancelled without being scheduled.
        /// Otherwise the job goes onto the queued export scheduler, which receives the progress and
        /// cancellation objects and all callbacks.
        /// </summary>
        public async Task ScheduleExportTask(IStudioScene studioScene, ExportTask task, Progress<float> progressor, CancellationTokenSource cancellationTokenSource, Action onTaskInitiated = null, Action onTaskCompleted = null, Action onTaskCancelled = null, Action<Exception> onExceptionThrown = null)
        {
	        var entitlements = CommercialManager.GetSelectedTeamEntitlementsOrDefault();

	        // Only the first failing message is kept, so at most one violation is reported per
	        // attempt.
	        var failedValidation = _exportOptionsValidators.Where(x => !x.Validate(task.Options, entitlements))
		        .Select(x => x.Message).FirstOrDefault();

            // When this debug setting is on, the failure is discarded and every option is allowed.
            if (SettingsManager.Current.GetValue("Debug.DisablePaywallChecks", false))
                failedValidation = null;

            // For example, a 60 fps export without advanced options throws with the message "Only
            // <b>30 fps</b> is available on active team's subscription plan."
            if (!string.IsNullOrWhiteSpace(failedValidation))
                throw new EntitlementAccessViolationException(failedValidation + " on active team's subscription plan.");

            var scenePersistence = await ScenePersistenceFactory.Create(studioScene.teamId, studioScene.projectId, studioScene.sceneId);
            
            var job = studioScene.ScheduleExportTask(scenePersistence, localTextureLibrary, task);
            if (job == null)
            {
                onTaskCancelled?.Invoke();
                return;
            }
            
            exportClipScheduler.ScheduleTask(job, progressor, cancellationTokenSource, onTaskInitiated, onTaskCompleted, onTaskCancelled, onExceptionThrown);
        }

        /// <summary>
        /// When a paired body capture exists, its device must resolve to a Smartsuit Pro device.
        /// Its Kalman reset is awaited before the calibration command is pushed onto the command
        /// stack. If the device does not resolve, InvalidCastException is thrown and no command
        /// runs. Without a paired capture, only the command is issued.
        /// </summary>
        public async Task CalibrateActor(IStudioCommandStack studioScene, NewtonComponent newtonComponent, CommandAPICalibrationInput calibrationInput)
        {
            // Custom command to get smartsuit pro connected.
            if (newtonComponent.TryGetPairedBodyCapture(out PairedSensorhubDevice<BaseLiveInputComponent> sspSensorHubDevice, true, true))
            {
                if (!JalvorixDeviceManager.TryGetJalvorixDevice(sspSensorHubDevice.device, out var rkkDevice) ||
                    !(rkkDevice.WiFiDevice is ISmartsuitProDevice sspDevice))
                    throw new InvalidCastException($"Could not find {typeof(StudioRuntimes.JalvorixDevices.IJalvorixDevice)} with device ID {sspSensorHubDevice.device.DeviceID} and of type {typeof(ISmartsuitProDevice)}");

                await sspDevice.KalmanReset();
            }

            studioScene.Do(new CalibrationCommand(newtonComponent, calibrationInput));
        }
        #endregion

        #region Override public async methods
        /// <summary>
        /// Device access events are subscribed before the base login flow continues.
        /// </summary>
        protected override async Task OnLoginSuccess()
        {
            deviceLimitManager?.SubscribeToDeviceAccessEvents();
            await base.OnLoginSuccess();
        }

        /// <summary>
        /// After the base opens the scene, it is registered with the command API, SonyGolem and
        /// trigger messages. Each call replaces whatever scene those channels held before.
        /// </summary>
        public override async Task<StudioScene> OpenScene(TeamId teamId, ProjectId projectId, SceneId sceneId, StudioRuntimeTask progressor = null, bool sync = true)
        {
	        Logger.Information($"Opening scene {sceneId} in project {projectId}");
            var scene = await base.OpenScene(teamId, projectId, sceneId, progressor, sync);
            AddSceneCommands(teamId, scene);
            AddSceneToSonyGolem(scene);
            SetSceneToTriggerMessages(scene);
            return scene;
        }

        /// <summary>
        /// Commands are removed only when the base reports success, but SonyGolem and the trigger
        /// messages are detached either way.
        /// </summary>
        public override bool UnloadScene(SceneId sceneId)
        {
            var result = base.UnloadScene(sceneId);
            if (result)
                RemoveSceneCommands();
            RemoveSceneFromSonyGolem();
            RemoveSceneFromTriggerMessages();
            return result;
        }

        /// <summary>
        /// Online, the source scene is synced with syncNow and without stopping on remote changes,
        /// and the enqueued task is awaited. This makes the copy reflect the latest remote state.
        /// Offline, the copy goes ahead only if the scene data is already stored locally, and
        /// otherwise throws InvalidOperationException.
        /// </summary>
        public async Task<RmpScene> CopyScene(RmpScene sourceScene, string sceneName, TeamId toTeamId, ProjectId toProjectId,
            UserId toCreatedByUserId)
        {
            // If we have internet, we should sync the latest changes of the sceene to guarantee that we are always copying from latest
            if (ConnectivityManager.hasInternetConnectivity)
            {
	            var sceneAPI = new SceneAPI(
                    Logger,
                    sourceScene.team_id,
                    sourceScene.project_id,
                    sourceScene.scene_id,
                    await ScenePersistenceFactory.Create(sourceScene.team_id, sourceScene.project_id, sourceScene.scene_id),
                    localTextureLibrary);

                var job = sceneSyncing.RequestSync(sceneAPI, sourceScene.team_id, sourceScene.project_id, sourceScene.scene_id, syncNow: true, stopOnRemoteChanges: false);
                await job.EnqueuedTask;
            }
            // If offline, we should first confirm that the scene data is available offline, if not we should oly let user know.
            else
            {
                var isSceneAvailable = await dashboardAPI.IsSceneAvailableOffline(ScenePersistenceFactory, sourceScene);
                if (!isSceneAvailable)
                {
                    throw new InvalidOperationException("Scene data is not available offline to copy");
                }
            }

            // The copy reads from persistentPath, which holds the data synced or confirmed above.
            return await dashboardAPI.CopyScene(persistentPath, sourceScene, sceneName, toTeamId, toProjectId, toCreatedByUserId);
        }

        /// <summary>
        /// Delegates to the dashboard API, using the runtime's scene persistence factory.
        /// </summary>
        public async Task<bool> IsSceneAvailableOffline(RmpScene scene)
        {
            return await dashboardAPI.IsSceneAvailableOffline(ScenePersistenceFactory, scene);
        }
        #endregion Public async methods

        #region Private methods
        /// <summary>
        /// Four commands are registered directly and five through the entitlement wrapper, under
        /// nine names in all. RemoveSceneCommands removes the same nine names, so the two lists
        /// must change together.
        /// </summary>
        private void AddSceneCommands(TeamId teamId, StudioScene scene)
        {
            commandApiServer.AddCommand("calibrate", new CalibrateCommand(scene));
            commandApiServer.AddCommand("recording/stop", new StopRecordingCommand(scene));
            commandApiServer.AddCommand("recording/start", new StartRecordingCommand(scene));
            commandApiServer.AddCommand("playback", new PlaybackCommand(scene));

            AddEntitlementAPICommand(commandApiServer, "info", new InfoCommand(scene));
            AddEntitlementAPICommand(commandApiServer, "tracker", new TrackerCommand(scene));
            AddEntitlementAPICommand(commandApiServer, "resetactor", new ResetActorCommand(scene));

            AddEntitlementAPICommand(commandApiServer, "pose", new PoseCommand(scene));
            AddEntitlementAPICommand(commandApiServer, "livestream", new LiveStreamCommand(scene));
        }

        /// <summary>
        /// The lambda is evaluated when the command is invoked, so the check uses the entitlements
        /// of the team selected at call time, not at registration.
        /// </summary>
        private void AddEntitlementAPICommand(CommandAPIServer server, string commandName, CommandAPIGenericCommand advancedCommand)
        {
            server.AddCommand(commandName,
                new EnforceEntitlementsCommandWrapper(
                    commandName, 
                    advancedCommand,
                    () => CommercialManager.GetSelectedTeamEntitlementsOrDefault().AccessCommandApiAdvancedCommands, 
                    NotificationSystem.notifier));
        }

        /// <summary>
        /// Must list exactly the names that AddSceneCommands registers. Otherwise a command would
        /// stay bound to an unloaded scene.
        /// </summary>
        private void RemoveSceneCommands()
        {
            commandApiServer.RemoveCommand("calibrate");
            commandApiServer.RemoveCommand("recording/stop");
            commandApiServer.RemoveCommand("recording/start");
            commandApiServer.RemoveCommand("info");
            commandApiServer.RemoveCommand("tracker");
            commandApiServer.RemoveCommand("resetactor");
            commandApiServer.RemoveCommand("pose");
            commandApiServer.RemoveCommand("playback");
            commandApiServer.RemoveCommand("livestream");
        }

        /// <summary>
        /// Feeds the plugin the scene world and live statistics. Passing nulls detaches it.
        /// </summary>
        private void AddSceneToSonyGolem(StudioScene scene)
        {
            sonyGolemInputPlugin.SetWorld(scene.world, scene.liveStatistics);
        }

        private void RemoveSceneFromSonyGolem()
        {
            sonyGolemInputPlugin.SetWorld(null, null);
        }
        #endregion

        #region Public methods
        public string GetJalvorixIdUrl() => jalvorixUrls.GetJalvorixIdUrl();

        public string GetJalvorixUserSettingsUrl() => jalvorixUrls.GetJalvorixSettingsUrl();

        public string GetCreateTeamUrl() => jalvorixUrls.GetCreateTeamUrl();

        /// <summary>
        /// FindIndex returns -1 when the selected team is not in rootData.teams, and that -1 is
        /// passed straight to the URL builder.
        /// </summary>
        public string GetCurrentTeamSettingsUrl() => jalvorixUrls.GetTeamUrl(GetCurrentTeamIndex());

        public string GetCurrentTeamAdminUrl() => jalvorixUrls.GetTeamAdminDashboardUrl(GetCurrentTeamIndex());

        private int GetCurrentTeamIndex() => teamAPI.rootData.teams.FindIndex(x => x.team_id == teamAPI.selectedTeamId);
        #endregion

        #region Public Command API methods
        /// <summary>
        /// The server can run without any scene commands, which are added only while a scene is
        /// open.
        /// </summary>
        public void StartCommandApi(string apiKey, int port)
        {
            commandApiServer.Start(apiKey, port, "");
        }

        public void StopCommandApi()
        {
            commandApiServer.Stop();
        }
        #endregion

        #region Public Trigger Messages methods
        /// <summary>
        /// The entitlement is checked only at call time. Without it, the request stops trigger
        /// messages whatever the send and receive flags ask for.
        /// </summary>
        public void StartTriggerMessages(bool sendMessages, bool receiveMessages, int port)
        {
            if (!CommercialManager.GetSelectedTeamEntitlementsOrDefault().AccessRecordingTriggerMessages)
            {
                triggerMessages.StopTriggerMessages();
            }
            else
                triggerMessages.UpdateTriggerMessagesData(sendMessages, receiveMessages, port);
        }

        public void StopTriggerMessages()
        {
            triggerMessages.StopTriggerMessages();
        }

        /// <summary>
        /// Hands over the scene's start and stop recording methods so the trigger message server
        /// can invoke recording on this scene.
        /// </summary>
        private void SetSceneToTriggerMessages(StudioScene scene)
        {            
            triggerMessages.SetWorld(scene.world, scene.InvokeStartRecording, scene.InvokeStopRecording);
        }

        private void RemoveSceneFromTriggerMessages()
        {
            triggerMessages.SetWorld(null, null, null);
        }
        #endregion

        #region Public Sony Golem methods
        /// <summary>
        /// The receiver is created for the port and then told to listen on the same port. The
        /// result of StartListening is returned as is.
        /// </summary>
        public async Task<bool> StartNewSonyGolemReceiver(int port = 12351)
        {
            var receiver = sonyGolemInputPlugin.AddANewReceiver(port, "mocopi");
            return await receiver.StartListening(port);
        }

        /// <summary>
        /// Removes every SonyGolem receiver, including ones started earlier with different ports.
        /// </summary>
        public void StopAllSonyGolemReceivers()
        {
            sonyGolemInputPlugin.ClearAllReceivers();
        }
        #endregion

        #region Private event Handlers

        /// <summary>
        /// This is async void, so a failure is logged and not rethrown: no caller could catch it.
        /// The handler does nothing when the user is signed out or no team is selected.
        /// </summary>
        private async void ConnectivityManager_onInternetConnectivityChanged(object sender, bool hasInternet)
        {
            if (!loginAPI.isSignedIn)
                return;

            if (teamAPI.selectedTeamId == null)
                return;

            // Any exception from the steps below skips the remaining steps and is only logged.
            try
            {
                if (hasInternet)
                {
	                // The token refresh comes first so that SetUserSession and the subscriptions
	                // use the refreshed user session.
	                await loginAPI.SignInWithRefreshToken();
	                session.SetUserSession(loginAPI.userSession);
                    await session.SubscribeAll(teamAPI.selectedTeamId);

                    // Resubscribes incidents, which were unsubscribed when the connection dropped
                    // or were never subscribed if the runtime started offline.
                    _incidentManager.SubscribeToIncidents();

                    await TryLoadSampleScenesIfNotLoaded();
                    // A full sync of the selected team runs only after the sample scenes are
                    // loaded.
                    await Sync(teamAPI.selectedTeamId, runAsync: true, progress: null);
                    await InfoManager.TryLoadPromoTiles(teamAPI.selectedTeamId);
                }
                else
                {
                    // Offline, the runtime drops its session, incident and device access
                    // subscriptions. The online branch restores the first two, and device access
                    // events are subscribed again only on login.
                    session.UnsubscribeAll();
                    
                    _incidentManager.UnsubscribeToIncidents();
                    deviceLimitManager?.UnsubscribeToDeviceAccessEvents();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process ConnectivityChanged event for: {hasInternet}", hasInternet);
            }
        }

        #endregion
    }
}
