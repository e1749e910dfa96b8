// The start: does the UI host's part and no more. StudioHost <data folder> <settings.json>
// starts the stand-ins the settings name, creates the runtime, signs in, waits for the dashboard,
// opens the scene the settings name (creating project and scene on first run), starts the command
// API on 127.0.0.1 and trigger messages, and runs until stdin closes or Ctrl+C.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceLibrary;
using DeviceLibrary.USB;
using DeviceLibrary.WiFi;
using Entities.Components;
using Entities.Helper.Clock;
using GarmeDor.models.assets;
using GarmeDor.models.auth;
using Jalvorix.Configuration;
using Serilog;
using StudioRuntimes;
using StudioRuntimes.CommandAPI;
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
                // A line "pair" pairs the devices the scene sees with its actor, as the UI's pairing panel does.
                for (string line; (line = Console.ReadLine()) != null;)
                    if (line.Trim() == "pair")
                        try { await host.PairDevices(); } catch (Exception e) { Console.WriteLine($"pairing failed: {e.Message}"); }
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
            Directory.CreateDirectory(dataFolder);
            Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(dataFolder, "Logs", "studio.log")).CreateLogger();

            var backendPort = settings.GetValue("StudioHost.BackendPort", 0);
            if (backendPort > 0)
            {
                var usersFile = Path.Combine(Path.GetDirectoryName(settingsFile), settings.GetValue("StudioHost.UsersFile", "users.json"));
                Backend = new BackendServer.Server(backendPort, usersFile).Start();
                Say($"backend and sign-in stand-in on {Backend.BaseUrl}");
            }

            var hubPort = settings.GetValue("StudioHost.HubPort", WiFiManager.DEFAULT_PORT);
            WiFi = new WiFiManager(hubPort);
            Say(await WiFi.StartListening() ? $"device stand-in takes hub packets on UDP 127.0.0.1:{hubPort}" : $"UDP port {hubPort} is taken: no hub packets");
            var usb = new USBManager(Path.Combine(dataFolder, "Firmware"), Path.Combine(dataFolder, "Logs"));

            Runtime = StudioRuntimeFactory.CreateStudioRuntime(Log.Logger, settings.GetValue("StudioHost.Environment", AuthEnvironment.Production), dataFolder, WiFi, usb);
            Say($"runtime created on {dataFolder}");
            await usb.StartListening();

            var dashboardLoaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Runtime.dashboardAPI.onDashboardDataLoaded += (_, _) => dashboardLoaded.TrySetResult();
            var user = settings.GetValue<string>("StudioHost.User");
            if (!await Runtime.loginAPI.SignIn(user, settings.GetValue<string>("StudioHost.Password")))
                throw new InvalidOperationException($"sign-in of {user} refused");
            Say($"signed in as {user}");
            await dashboardLoaded.Task.WaitAsync(TimeSpan.FromMinutes(1));
            var teamId = Runtime.teamAPI.selectedTeamId;
            Say($"team {teamId} selected, dashboard loaded");

            var data = Runtime.dashboardAPI.dashboardData;
            var projectName = settings.GetValue("StudioHost.Project", "Studio host");
            var sceneName = settings.GetValue("StudioHost.Scene", "Studio host scene");
            var project = data.projects.FirstOrDefault(p => p.name == projectName)
                          ?? await Runtime.dashboardAPI.CreateProject(teamId, projectName);
            var scene = data.projectScenes.TryGetValue(project.project_id, out var scenes) ? scenes.FirstOrDefault(s => s.name == sceneName) : null;
            scene ??= await Runtime.dashboardAPI.CreateScene(teamId, project.project_id, sceneName);
            Scene = await Runtime.OpenScene(teamId, project.project_id, scene.scene_id);
            Say($"scene \"{sceneName}\" ({scene.scene_id}) of project \"{projectName}\" ({project.project_id}) open");

            // The UI's frame loop drives the scene's animator; here a clock thread does.
            Scene.worldAnimatorController.SetClock(new ThreadClock());
            // The scene's record requests go to the world as the UI hands them on.
            Scene.onStartRecordingCommand += (_, input) => Report("recording", Scene.worldAnimatorController.Record(recordingClipName: input.filename));
            Scene.onStopRecordingCommand += (_, input) => Report("recorded", Scene.worldAnimatorController.StopRecording());

            var apiKey = settings.GetValue("StudioHost.CommandApiKey", CommandAPIServer.API_KEY);
            var apiPort = settings.GetValue("StudioHost.CommandApiPort", CommandAPIServer.COMMAND_API_DEFAULT_PORT);
            Runtime.StartCommandApi(apiKey, apiPort);
            Say($"command API on http://127.0.0.1:{apiPort}/v2/{apiKey}/<command>");

            var triggerPort = settings.GetValue("StudioHost.TriggerPort", TriggerMessagesServer.DEFAULT_TRIGGER_PORT);
            Runtime.StartTriggerMessages(true, true, triggerPort);
            Say(Runtime.CommercialManager.GetSelectedTeamEntitlementsOrDefault().AccessRecordingTriggerMessages
                ? $"trigger messages on UDP port {triggerPort}" : "trigger messages are not on this team's plan");
        }

        /// <summary>
        /// Pairs each device the scene sees with the scene's actor (made when the scene has none), as the
        /// UI's pairing panel does; gives how many were paired.
        /// </summary>
        public async Task<int> PairDevices()
        {
            var actor = Scene.world.RootEntities.FirstOrDefault(e => e.TryGetComponent(out NewtonComponent _) && !e.TryGetComponent(out GhostComponent _))
                        ?? await Scene.CreateDefaultAsset(RmpAssetType.Actor);
            int paired = 0;
            foreach (var type in Enum.GetValues<InputDeviceTypes>().Distinct())
                foreach (var device in Runtime.InputPairingManager.GetPairableDevicesOfType(type, Scene.world).Values)
                    paired += Runtime.InputPairingManager.PairLiveInputWithActor(Scene, actor.GetComponent<NewtonComponent>(), device, false)?.Count ?? 0;
            Say($"{paired} device(s) paired with {actor.name}");
            return paired;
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
            Runtime?.Dispose();
            WiFi?.Dispose();
            Backend?.Dispose();
            Say("stopped");
        }
    }
}
