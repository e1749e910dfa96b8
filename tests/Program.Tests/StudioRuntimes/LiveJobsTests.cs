using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using DeviceLibrary;
using DeviceLibrary.USB;
using DeviceLibrary.WiFi;
using Entities.Animation.Actions;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Pipeline;
using EntityTypes;
using GarmeDor.models.assets;
using GarmeDor.models.auth;
using EntityTypes.CommandApiTypes;
using EntityTypes.LiveInputFrames;
using Jalvorix.Configuration;
using Newtonsoft.Json.Linq;
using Program.Tests.GarmeDor;
using Serilog;
using StudioRuntimes;
using StudioRuntimes.Managers;
using StudioRuntimes.TriggerMessages;
using Xunit;

namespace Program.Tests.StudioRuntimes
{
    /// <summary>
    /// The live jobs of the runtime on 127.0.0.1: command API, trigger messages, hub frames into a
    /// recorded clip, live streaming, and hubs found by the device manager.
    /// </summary>
    [Collection("GarmeDor backend")]
    public class LiveJobsTests : IDisposable
    {
        private static readonly ILogger s_logger = new LoggerConfiguration().CreateLogger();
        private readonly BackendFixture _backend;
        private readonly List<string> _folders = new List<string>();
        private readonly List<(StudioRuntime rt, StudioScene scene)> _opened = new List<(StudioRuntime, StudioScene)>();

        public LiveJobsTests(BackendFixture backend) => _backend = backend.UseSettings();

        public void Dispose()
        {
            // As the host closes: the scene first, then the runtime.
            foreach (var (rt, scene) in _opened)
            {
                // The post-process run a recording starts is let finish before the scene goes.
                for (int i = 0; i < 100 && (scene.postProcessController.isFirstPassInProgress || scene.postProcessController.isSecondPassInProgress); i++)
                    System.Threading.Thread.Sleep(50);
                rt.UnloadScene(scene.sceneId);
                rt.Dispose();
            }
            _backend.UseSettings();
            // The scene store may still be written for a moment after the runtime is disposed.
            foreach (var folder in _folders)
                for (int i = 0; i < 40 && (i < 6 || Directory.Exists(folder)); i++)
                {
                    try { Directory.Delete(folder, true); }
                    catch (IOException) { }
                    System.Threading.Thread.Sleep(50);
                }
        }

        private static int FreePort(SocketType type = SocketType.Dgram)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        private static void SendUdp(int port, byte[] data)
        {
            using var client = new UdpClient(AddressFamily.InterNetwork);
            client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        /// <summary>A suit hub packet as the hub sends it: every sensor at rest.</summary>
        private static byte[] SuitPacket(string deviceId, double seconds) =>
            SmartsuitProLegacyFrameSerialization.Convert(new SensorHubFrame
            {
                UserProductID = deviceId,
                TimeStamp = new TimeLong(seconds),
                sensors = SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Select(a => new SensorHubFrameMCU { addr = a, quaternion = Quaternion.Identity }).ToArray()
            });

        /// <summary>
        /// A runtime signed in on the basic plan with a new scene open, as the host drives it.
        /// </summary>
        private async Task<(StudioRuntime, StudioScene)> OpenedScene()
        {
            var folder = Directory.CreateTempSubdirectory("live-jobs-").FullName;
            _folders.Add(folder);
            var settings = Path.Combine(folder, "settings.json");
            await new HttpClient().PutAsync(_backend.Server.BaseUrl + "/ping", new ByteArrayContent(new byte[0]));
            File.WriteAllText(settings, new JObject
            {
                ["Urls"] = new JObject { ["LocalBackend"] = _backend.Server.BaseUrl },
                ["Core:InternetConnectivityManager:Host"] = _backend.Server.BaseUrl + "/ping"
            }.ToString());
            SettingsManager.Load(settings);
            var rt = StudioRuntimeFactory.CreateStudioRuntime(_backend.Logger, AuthEnvironment.Production, Path.Combine(folder, "data"),
                new WiFiManager(FreePort()), new USBManager(folder, folder));
            await BackendFixture.WaitUntil(() => rt.ConnectivityManager.hasInternetConnectivity);
            bool loaded = false;
            rt.dashboardAPI.onDashboardDataLoaded += (_, _) => loaded = true;
            Assert.True(await rt.loginAPI.SignIn(BackendFixture.Email, BackendFixture.Password));
            await BackendFixture.WaitUntil(() => loaded);
            var teamId = rt.teamAPI.selectedTeamId;
            var project = await rt.dashboardAPI.CreateProject(teamId, "Live");
            var scene = await rt.dashboardAPI.CreateScene(teamId, project.project_id, "Stage");
            _opened.Add((rt, await rt.OpenScene(teamId, project.project_id, scene.scene_id)));
            return _opened[^1];
        }

        [Fact]
        public async Task TriggerMessagesStartAndStopRecordingFromXmlDatagrams()
        {
            var starts = new ConcurrentQueue<CommandAPIRecordingInput>();
            var stops = new ConcurrentQueue<CommandAPIRecordingInput>();
            using var triggers = new TriggerMessagesServer(s_logger);
            triggers.SetWorld(null, starts.Enqueue, stops.Enqueue);
            var port = FreePort();
            triggers.UpdateTriggerMessagesData(false, true, port);
            await BackendFixture.WaitUntil(() => triggers.receiveTriggerMessages);

            SendUdp(port, Encoding.UTF8.GetBytes("<CaptureStart><Name VALUE=\"Take7\"/><TimeCode VALUE=\"00:00:01:00\"/></CaptureStart>"));
            await BackendFixture.WaitUntil(() => starts.Count == 1);
            SendUdp(port, Encoding.UTF8.GetBytes("<CaptureStop><Name VALUE=\"Take7\"/><SetActiveClip VALUE=\"True\"/></CaptureStop>"));
            await BackendFixture.WaitUntil(() => stops.Count == 1);
            Assert.Equal("Take7", starts.Single().filename);
            Assert.True(starts.Single().isStart);
            Assert.False(stops.Single().backToLive);

            triggers.StopTriggerMessages();
            await BackendFixture.WaitUntil(() => !triggers.receiveTriggerMessages);
        }

        [Fact]
        public async Task TriggerMessagesAreRefusedOnTheBasicPlan()
        {
            var (rt, scene) = await OpenedScene();
            int starts = 0;
            scene.onStartRecordingCommand += (s, e) => starts++;
            var port = FreePort();
            rt.StartTriggerMessages(false, true, port);
            await Task.Delay(300);
            SendUdp(port, Encoding.UTF8.GetBytes("<CaptureStart><Name VALUE=\"Take1\"/></CaptureStart>"));
            await Task.Delay(300);
            Assert.Equal(0, starts);
        }

        [Fact]
        public async Task TriggerMessagesIgnoreTheirOwnProcess()
        {
            var starts = new ConcurrentQueue<CommandAPIRecordingInput>();
            using var triggers = new TriggerMessagesServer(s_logger);
            triggers.SetWorld(null, starts.Enqueue, null);
            var port = FreePort();
            triggers.UpdateTriggerMessagesData(false, true, port);
            await BackendFixture.WaitUntil(() => triggers.receiveTriggerMessages);

            var own = Process.GetCurrentProcess().Id;
            SendUdp(port, Encoding.UTF8.GetBytes($"<CaptureStart><Name VALUE=\"Echo\"/><ProcessID VALUE=\"{own}\"/></CaptureStart>"));
            SendUdp(port, Encoding.UTF8.GetBytes($"<CaptureStart><Name VALUE=\"Other\"/><ProcessID VALUE=\"{own + 1}\"/></CaptureStart>"));
            await BackendFixture.WaitUntil(() => starts.Count == 1);
            await Task.Delay(100);
            Assert.Equal("Other", starts.Single().filename);
        }

        [Fact]
        public async Task LiveHubFramesAreRecordedIntoAClipSavedInTheScene()
        {
            var (rt, scene) = await OpenedScene();
            var wifi = (WiFiManager)rt.receiversManager.WifiManager;
            Assert.True(await wifi.StartListening());
            async Task Feed(int frames)
            {
                for (int i = 0; i < frames; i++)
                {
                    SendUdp(wifi.Port, SuitPacket("S01", i * 0.01));
                    await Task.Delay(10);
                    scene.world.PlaybackAtTime(TimeLong.zero);
                }
            }
            await Feed(10);
            // The runtime has added the suit the hub's frames made to the scene; an actor is paired with it.
            var suit = scene.world.RootEntities.Select(e => e.GetComponent<SmartsuitProComponent>()).Single(c => c != null);
            var newton = (await scene.CreateDefaultAsset(RmpAssetType.Actor)).GetComponent<NewtonComponent>();
            rt.InputPairingManager.PairLiveInputWithActor(scene, newton, suit, false);
            await Feed(10);
            Assert.True(await scene.worldAnimatorController.Record(TimeLong.zero, "HubTake"));
            await Feed(20);
            await scene.worldAnimatorController.StopRecording();
            await BackendFixture.WaitUntil(() => scene.world.animation.sceneAnimationClips.Any(c => c.name == "HubTake"));
        }

        [Fact]
        public async Task LiveStreamingFramesAreReceivedOnAUdpPort()
        {
            var (rt, scene) = await OpenedScene();
            using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var streamer = scene.GetStudioLiveStreamer();
            streamer.StartStreaming(((IPEndPoint)receiver.Client.LocalEndPoint).Port);
            try
            {
                var received = receiver.ReceiveAsync();
                scene.world.PlaybackAtTime(TimeLong.zero);
                Assert.Same(received, await Task.WhenAny(received, Task.Delay(3000)));
                var frame = JObject.Parse(Encoding.UTF8.GetString(received.Result.Buffer));
                Assert.NotNull(frame["entities"]);
            }
            finally
            {
                streamer.StopStreaming();
            }
        }

        /// <summary>An opened scene with an actor paired, through the runtime, with a suit that sends nothing yet.</summary>
        private async Task<(StudioRuntime, StudioScene, NewtonComponent)> PairedScene()
        {
            var (rt, scene) = await OpenedScene();
            var newton = (await scene.CreateDefaultAsset(RmpAssetType.Actor)).GetComponent<NewtonComponent>();
            // A suit as the runtime adds a connected device to the scene.
            var suitEntity = EntityFactory.CreateAnimatableEntityWithTransform("Suit");
            var suit = suitEntity.AddComponent<SmartsuitProComponent>();
            suit.SetDeviceID("S01");
            var suitAnimatable = suitEntity.GetComponent<AnimatableComponent>();
            var action = new SmartsuitProLiveAction("Suit", "S01", suitAnimatable) { liveTargetReferenceKey = suit.animatableKey };
            action.AddReference(suit.animatableKey, suitAnimatable);
            Assert.True(await scene.CreateSceneElement(suitEntity, RmpAssetType.Live_Input));
            Assert.True(await scene.CreateSceneElement(action, RmpAssetType.Action));
            Assert.Single(rt.InputPairingManager.PairLiveInputWithActor(scene, newton, suit, false));
            return (rt, scene, newton);
        }

        [Fact]
        public async Task DevicePairingThroughTheRuntime()
        {
            var (rt, scene, newton) = await PairedScene();
            Assert.True(newton.IsPairedToBodyCapture());
            Assert.True(scene.world.IsLiveActionManuallyPaired(scene.world.animation.sceneLiveActions.Single()));
            rt.InputPairingManager.UnpairDeviceTypeFromActor(InputDeviceTypes.SmartsuitPro, scene, newton, false);
            await BackendFixture.WaitUntil(() => !newton.IsPairedToBodyCapture());
        }

        [Fact]
        public async Task CommandApiAnswersEachBasicCommand()
        {
            var (rt, scene, _) = await PairedScene();
            int calibrations = 0;
            var starts = new ConcurrentQueue<CommandAPIRecordingInput>();
            scene.onCalibrateCommand += (s, e) => calibrations++;
            scene.onStartRecordingCommand += (s, e) => starts.Enqueue(e);
            var port = FreePort(SocketType.Stream);
            rt.StartCommandApi("k3y", port);
            try
            {
                using var http = new HttpClient();
                async Task<(HttpStatusCode code, string body)> Post(string command, string body, string key = "k3y")
                {
                    var response = await http.PostAsync($"http://127.0.0.1:{port}/v2/{key}/{command}", new StringContent(body));
                    return (response.StatusCode, await response.Content.ReadAsStringAsync());
                }

                Assert.Equal((HttpStatusCode.OK, 1), ((await Post("calibrate", "")).code, calibrations));
                Assert.Equal(HttpStatusCode.OK, (await Post("recording/start", "{\"filename\":\"Take1\"}")).code);
                Assert.Equal("Take1", starts.Single().filename);
                // Nothing records yet (the start only reached the scene's handler), so stop is refused.
                var stop = await Post("recording/stop", "");
                Assert.Equal(HttpStatusCode.NotAcceptable, stop.code);
                Assert.Contains("NO_RECORDING_STARTED", stop.body);
                var playback = await Post("playback", "{\"is_playing\":false,\"current_time\":0,\"playback_speed\":1,\"change_flag\":0}");
                Assert.Equal(HttpStatusCode.OK, playback.code);
                Assert.Contains("Playback updated", playback.body);
                // Another key or an unknown command is refused.
                Assert.Equal(HttpStatusCode.NotAcceptable, (await Post("recording/start", "", "other")).code);
                Assert.Single(starts);
                Assert.Equal(HttpStatusCode.NotAcceptable, (await Post("recording/pause", "")).code);
            }
            finally
            {
                rt.StopCommandApi();
            }
        }

        [Fact]
        public async Task DeviceManagerFindsTheHubThatSendsFrames()
        {
            var wifi = new WiFiManager(FreePort());
            using var devices = new JalvorixDeviceManager(s_logger, new USBManager(Path.GetTempPath(), Path.GetTempPath()), wifi);
            try
            {
                Assert.True(await wifi.StartListening());
                SendUdp(wifi.Port, SuitPacket("S01", 0));
                await BackendFixture.WaitUntil(() => devices.HasAnyDevices);
                Assert.True(devices.Devices.Single().IsWiFiConnected);
                await BackendFixture.WaitUntil(() => devices.Devices.Single().DeviceID == "S01");

                // A hub that stops is removed again.
                await wifi.StopListening();
                await BackendFixture.WaitUntil(() => !devices.HasAnyDevices);
            }
            finally
            {
                await wifi.StopListening();
            }
        }
    }
}
