// The start: does the UI host's part and no more. StudioHost <data folder> <settings.json>
// starts the stand-ins the settings name, creates the runtime, signs in, waits for the dashboard,
// starts the services the UI starts after sign-in (incidents, motion library, analytics, updater
// check), opens the scene the settings name (creating project and scene on first run), hands the
// scene's requests on as the UI does, starts the command API on 127.0.0.1 and trigger messages,
// runs the console commands typed on stdin, and runs until stdin closes or Ctrl+C.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using DeviceLibrary;
using DeviceLibrary.USB;
using DeviceLibrary.WiFi;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Helper;
using Entities.Helper.Clock;
using Entities.Persistence.Notifications;
using EntityTypes.CommandApiTypes;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using Jalvorix.Configuration;
using Newtonsoft.Json.Linq;
using Serilog;
using StudioRuntimes;
using StudioRuntimes.CommandAPI;
using StudioRuntimes.Exceptions;
using StudioRuntimes.Managers;
using StudioRuntimes.Mixpanel;
using StudioRuntimes.Notifications;
using StudioRuntimes.TriggerMessages;

namespace StudioHost
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: StudioHost <data folder> <settings.json>");
                return 2;
            }

            using var host = await Host.Start(args[0], args[1], Console.Out);
            var stopped = new TaskCompletionSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
            _ = Task.Run(async () =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                    try { await host.RunLine(line); } catch (Exception e) { Console.WriteLine($"{line.Trim()} failed: {e.Message}"); }
                stopped.TrySetResult();
            });
            await stopped.Task;
            return 0;
        }
    }

    public sealed class Host : IDisposable
    {
        public BackendServer.Server Backend { get; private set; }
        public WiFiManager WiFi { get; private set; }
        public StudioRuntime Runtime { get; private set; }
        public StudioScene Scene { get; private set; }
        public MixpanelEventPersistenceSystem Analytics { get; private set; }
        public StudioUpdater Updater { get; private set; }

        private TextWriter _output;

        public static async Task<Host> Start(string dataFolder, string settingsFile, TextWriter output)
        {
            var host = new Host { _output = output };
            try
            {
                await host.Run(Path.GetFullPath(dataFolder), Path.GetFullPath(settingsFile));
            }
            catch
            {
                host.Dispose();
                throw;
            }
            return host;
        }

        private async Task Run(string dataFolder, string settingsFile)
        {
            SettingsManager.Load(settingsFile);
            var settings = SettingsManager.Current;
            FeatureFlags.NewSyncingFramework.SetEnabled(settings);
            FeatureFlags.TeamSharedScenes.SetEnabled(settings);
            FeatureFlags.EntitiesResilience.SetEnabled(settings);
            var environment = settings.GetValue("StudioHost.Environment", AuthEnvironment.Production);
            Directory.CreateDirectory(dataFolder);
            Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(dataFolder, "Logs", "studio.log")).CreateLogger();
            // The UI's notification panel lists what is added; here each is printed.
            var notifications = new StudioNotificationManager();
            notifications.Notifications.onItemAdded += (_, notification) => Say($"{notification.Type}: {notification.Message}");
            NotificationSystem.notifier = notifications;

            var backendPort = settings.GetValue("StudioHost.BackendPort", 0);
            if (backendPort > 0)
            {
                var usersFile = Path.Combine(Path.GetDirectoryName(settingsFile), settings.GetValue("StudioHost.UsersFile", "users.json"));
                var dataFile = settings.GetValue<string>("StudioHost.BackendData");
                Backend = new BackendServer.Server(backendPort, usersFile, dataFile == null ? null : Path.Combine(Path.GetDirectoryName(settingsFile), dataFile)).Start();
                Say($"backend and sign-in stand-in on {Backend.BaseUrl}");
            }

            var hubPort = settings.GetValue("StudioHost.HubPort", WiFiManager.DEFAULT_PORT);
            WiFi = new WiFiManager(hubPort);
            var usb = new USBManager(Path.Combine(dataFolder, "Firmware"), Path.Combine(dataFolder, "Logs"));

            var connectivity = await InternetConnectivityManager.CreateAndStartAsync(Log.Logger, InternetConnectivityManager.Configuration.Get(settings, "Core:InternetConnectivityManager"));
            Runtime = StudioRuntimeFactory.CreateStudioRuntime(Log.Logger, environment, dataFolder, WiFi, usb, connectivity);
            Say($"runtime created on {dataFolder}");
            // Listening starts once the runtime's device lists are there, so a hub already sending is listed.
            Say(await WiFi.StartListening() ? $"device stand-in takes hub packets on UDP 127.0.0.1:{hubPort}" : $"UDP port {hubPort} is taken: no hub packets");
            await usb.StartListening();

            // The dashboard is also loaded inside the sign-in's sync, before the local scenes are synced; as the UI lets a
            // scene be chosen only once the sign-in's own tasks (teams, then the selected team's sync) have ended, the start waits for that.
            var signInEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Runtime.dashboardAPI.progressors.onItemRemoved += (_, _) => { if (Runtime.dashboardAPI.progressors.Count == 0) signInEnded.TrySetResult(); };
            var user = settings.GetValue<string>("StudioHost.User");
            if (!await Runtime.loginAPI.SignIn(user, settings.GetValue<string>("StudioHost.Password")))
                throw new InvalidOperationException($"sign-in of {user} refused");
            Say($"signed in as {user}");
            await signInEnded.Task.WaitAsync(TimeSpan.FromMinutes(1));
            var teamId = Runtime.teamAPI.selectedTeamId;
            Say($"team {teamId} selected, dashboard loaded");

            // What the UI starts after sign-in: the status banner, the motion library, analytics and the update check.
            Runtime.incidentManager.onActiveStatusEventUpdated += (_, status) => Say($"{(status is RmpIncident ? "incident" : "maintenance")}: {status.title}: {status.message}");
            await Runtime.incidentManager.Initialize();
            Runtime.InitializeMotionLibrary(Log.Logger, environment);
            Analytics = await MixpanelEventPersistenceSystem.CreateAndSetupNewInstance(Log.Logger, dataFolder, environment);
            // Events are posted only with the user's consent, which the sign-in service keeps as a user attribute.
            var consent = new Authentication(Log.Logger, environment);
            consent.SetSession(Runtime.loginAPI.userSession);
            await consent.CheckUserAttributeOptedInAnalytics(CancellationToken.None);
            if (consent.Session.analyticsConsent == ConsentState.Accepted)
                await Analytics.publisher.SendMixPanelEvent(new RmpMixpanelInput
                {
                    event_name = "Studio started", distinct_id = Runtime.loginAPI.user.userId.ToString(), client_id = "StudioHost",
                    event_properties = new JObject { ["team_id"] = teamId.ToString() }.ToString(), created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                });
            Updater = new StudioUpdater(settings, typeof(Host).Assembly.GetName().Version, OperatingSystem.IsMacOS() ? RmpUserPlatform.MacOS : RmpUserPlatform.Windows, environment);
            Report("updater", CheckForUpdate());

            var data = Runtime.dashboardAPI.dashboardData;
            var projectName = settings.GetValue("StudioHost.Project", "Studio host");
            var sceneName = settings.GetValue("StudioHost.Scene", "Studio host scene");
            var project = data.projects.FirstOrDefault(p => p.name == projectName)
                          ?? await Runtime.dashboardAPI.CreateProject(teamId, projectName);
            var scene = data.projectScenes.TryGetValue(project.project_id, out var scenes) ? scenes.FirstOrDefault(s => s.name == sceneName) : null;
            scene ??= await Runtime.dashboardAPI.CreateScene(teamId, project.project_id, sceneName);
            Scene = await Runtime.OpenScene(teamId, project.project_id, scene.scene_id);
            Say($"scene \"{sceneName}\" ({scene.scene_id}) of project \"{projectName}\" ({project.project_id}) open");
            // A sync that meets another client's changes to the open scene stops and tells so; the UI syncs it again, taking them in.
            Scene.sceneAPI.RemoteChangesDetected += (_, _) => Runtime.sceneSyncing.RequestSync(Scene.sceneAPI, teamId, project.project_id, scene.scene_id, syncNow: true, stopOnRemoteChanges: false);

            // The UI's frame loop drives the scene's animator; here a clock thread does.
            Scene.worldAnimatorController.SetClock(new FrameLoopClock());
            // The scene's requests go where the UI hands them: calibration to the runtime, record requests to the world.
            Scene.onCalibrateCommand += (_, input) => Report("calibrated", Calibrate(input));
            Scene.onStartRecordingCommand += (_, input) =>
            {
                // As the UI does before a take: back to live, so the last take is no longer the active clip.
                if (Scene.world.TryGetActiveClip(out IClipPlayer _))
                    Scene.DeselectActiveClip();
                Report("recording", Scene.worldAnimatorController.Record(recordingClipName: input.filename));
            };
            Scene.onStopRecordingCommand += (_, input) => Report("recorded", Scene.worldAnimatorController.StopRecording(setActiveClip: !input.backToLive));
            var liveStreamPort = settings.GetValue("StudioHost.LiveStreamPort", 14043);
            Scene.OnLiveStreamCommand += (_, input) =>
            {
                if (input.Enabled)
                    Scene.GetStudioLiveStreamer().StartStreaming(liveStreamPort);
                else
                    Scene.GetStudioLiveStreamer().StopStreaming();
                Say(input.Enabled ? $"live streaming to UDP 127.0.0.1:{liveStreamPort}" : "live streaming stopped");
            };

            var apiKey = settings.GetValue("StudioHost.CommandApiKey", CommandAPIServer.API_KEY);
            var apiPort = settings.GetValue("StudioHost.CommandApiPort", CommandAPIServer.COMMAND_API_DEFAULT_PORT);
            Runtime.StartCommandApi(apiKey, apiPort);
            Say($"command API on http://127.0.0.1:{apiPort}/v2/{apiKey}/<command>");

            var triggerPort = settings.GetValue("StudioHost.TriggerPort", TriggerMessagesServer.DEFAULT_TRIGGER_PORT);
            Runtime.StartTriggerMessages(true, true, triggerPort);
            Say(Runtime.CommercialManager.GetSelectedTeamEntitlementsOrDefault().AccessRecordingTriggerMessages
                ? $"trigger messages on UDP port {triggerPort}" : "trigger messages are not on this team's plan");

            // The runtime hands face frames to the open scene; each world the world receiver decodes is handed to it here.
            var receivers = Runtime.receiversManager;
            receivers.EntityWorldReceiver.onDataProcessed += (_, result) => Scene.world.TrySyncLiveInputWorld(result.data);
            var facePort = settings.GetValue("StudioHost.FaceCapturePort", 14045);
            var worldPort = settings.GetValue("StudioHost.WorldReceiverPort", 14049);
            Say(await receivers.FaceCaptureReceiver.StartListening(facePort) ? $"face frames on UDP port {facePort}" : $"UDP port {facePort} is taken: no face frames");
            Say(await receivers.EntityWorldReceiver.StartListening(worldPort) ? $"worlds on UDP port {worldPort}" : $"UDP port {worldPort} is taken: no worlds");
        }

        /// <summary>
        /// Pairs each device the scene sees with the scene's actor (made when the scene has none), as the
        /// UI's pairing panel does, printing each refused by the team's plan; gives how many were paired.
        /// </summary>
        public async Task<int> PairDevices()
        {
            var actor = Scene.world.RootEntities.FirstOrDefault(e => e.TryGetComponent(out NewtonComponent _) && !e.TryGetComponent(out GhostComponent _))
                        ?? await Scene.CreateDefaultAsset(RmpAssetType.Actor);
            int paired = 0;
            foreach (var type in Enum.GetValues<InputDeviceTypes>().Distinct())
                foreach (var (name, device) in Runtime.InputPairingManager.GetPairableDevicesOfType(type, Scene.world))
                    try
                    {
                        paired += Runtime.InputPairingManager.PairLiveInputWithActor(Scene, actor.GetComponent<NewtonComponent>(), device, false)?.Count ?? 0;
                    }
                    catch (EntitlementAccessViolationException e)
                    {
                        Say($"{name} not paired: {e.Message}");
                    }
            Say($"{paired} device(s) paired with {actor.name}");
            return paired;
        }

        /// <summary>
        /// Runs a line typed on stdin: "pair", or a console command named by its [CommandLine] attribute,
        /// printing what it reports.
        /// </summary>
        public async Task RunLine(string line)
        {
            var name = line.Trim().Split(' ')[0];
            if (name == "pair")
            {
                await PairDevices();
                return;
            }
            var command = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(ICommandLine).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.GetCustomAttribute<CommandLineAttribute>()?.Name == name);
            if (command == null)
                Say($"no command {name}");
            else
                await ((ICommandLine)Activator.CreateInstance(command)).Execute(line, new Progress<CommandProgressInfo>(info => Say(info.Message)));
        }

        /// <summary>
        /// Calibrates each actor of the scene that can be calibrated, as the UI's calibration does; gives their names.
        /// </summary>
        private async Task<string> Calibrate(CommandAPICalibrationInput input)
        {
            var actors = Scene.world.RootEntities.Where(e => e.TryGetComponent(out NewtonComponent newton) && newton.IsCalibratable(out _)).ToList();
            foreach (var actor in actors)
                await Runtime.CalibrateActor(Scene, actor.GetComponent<NewtonComponent>(), input);
            return string.Join(", ", actors.Select(a => a.name));
        }

        private async Task<string> CheckForUpdate()
        {
            var latest = await Updater.GetVersionInfoAsync();
            return $"latest version {latest.Version} \"{latest.Title}\"{(Updater.NewVersionAvailable ? $", newer than {Updater.StudioCurrentVersion}" : "")}";
        }

        private async void Report<T>(string what, Task<T> task)
        {
            try
            {
                Say($"{what}: {await task}");
            }
            catch (Exception e)
            {
                Log.Error(e, what);
                Say($"{what} failed: {e.Message}");
            }
        }

        private void Say(string line) => _output.WriteLine(line);

        public void Dispose()
        {
            Runtime?.StopTriggerMessages();
            Runtime?.StopCommandApi();
            Analytics?.Dispose();
            Updater?.Dispose();
            Runtime?.Dispose();
            WiFi?.Dispose();
            Backend?.Dispose();
            Say("stopped");
        }
    }

    // A clock thread that runs like the UI's frame loop: a frame that throws is logged and the next
    // frame runs. The scene is changed from other threads (syncing, live input, the command API)
    // while a frame plays it back, and an exception left on the clock thread would end the process.
    public sealed class FrameLoopClock : IClock
    {
        private readonly ThreadClock _clock = new();

        public FrameLoopClock() => _clock.onClockTick += info =>
        {
            try
            {
                onClockTick?.Invoke(info);
            }
            catch (Exception e)
            {
                Log.Warning(e, "frame skipped");
            }
        };

        public event Action<ClockInfo> onClockTick;
        public float playbackSpeedMultiplier { get => _clock.playbackSpeedMultiplier; set => _clock.playbackSpeedMultiplier = value; }
        public bool isPaused => _clock.isPaused;
        public bool isRunning => _clock.isRunning;
        public void Initialize(float ticksPerSecond) => _clock.Initialize(ticksPerSecond);
        public void Start() => _clock.Start();
        public void Pause() => _clock.Pause();
        public void Stop() => _clock.Stop();
        public void Dispose() => _clock.Dispose();
    }
}
