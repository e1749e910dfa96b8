/*
 * Exercises the studio runtime's live features through local sockets and a shared backend fixture,
 * checking each by what it produces: UDP trigger datagrams, an HTTP command API, suit frames over
 * Wi-Fi, serialized worlds, split streamed frames and USB suit firmware. NewRuntime writes a
 * settings file, loads it and builds a runtime on a fresh temp folder. OpenedScene signs that
 * runtime in and opens a new scene, and PairedScene adds a suit paired with an actor. Folders from
 * NewRuntime and scenes from OpenedScene are recorded so Dispose can tear them down after each
 * test. Receivers run on their own threads, so tests poll with BackendFixture.WaitUntil rather
 * than checking once.
 */
using System;
using System.Buffers.Binary;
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
using DeviceLibrary.Models;
using DeviceLibrary.USB;
using DeviceLibrary.WiFi;
using Entities.Animation.Actions;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Persistence;
using Entities.Persistence.Serializer;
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
using StudioRuntimes.TriggerMessages;
using Xunit;
using static Program.Tests.Loopback;

namespace Program.Tests.StudioRuntimes
{
    /// <summary>
    /// The live jobs of the runtime on 127.0.0.1: command API, trigger messages, live streaming, the
    /// world receiver, takes of several actors, device pairing and USB devices.
    /// </summary>
    [Collection("GarmeDor backend")]
    public class LiveJobsTests : IDisposable
    {
        /// <summary>
        /// A Serilog logger with no sinks configured, handed to trigger servers built directly by
        /// tests, so their output is discarded.
        /// </summary>
        private static readonly ILogger s_logger = new LoggerConfiguration().CreateLogger();
        private readonly BackendFixture _backend;
        /// <summary>
        /// Every temp folder NewRuntime creates, deleted in Dispose.
        /// </summary>
        private readonly List<string> _folders = new List<string>();
        /// <summary>
        /// Runtime and scene pairs opened by OpenedScene; a test that reopens a scene replaces its
        /// entry, so Dispose unloads the scene that is actually open.
        /// </summary>
        private readonly List<(StudioRuntime rt, StudioScene scene)> _opened = new List<(StudioRuntime, StudioScene)>();

        /// <summary>
        /// Dispose calls UseSettings again after the runtimes close, because NewRuntime loads its
        /// own settings file through SettingsManager.Load.
        /// </summary>
        public LiveJobsTests(BackendFixture backend) => _backend = backend.UseSettings();

        public void Dispose()
        {
            // As the host closes: the scene first, then the runtime.
            foreach (var (rt, scene) in _opened)
            {
                // The post-process run a recording starts is let finish before the scene goes.
                for (int i = 0; i < 100 && (scene.postProcessController.isFirstPassInProgress || scene.postProcessController.isSecondPassInProgress); i++)
                    System.Threading.Thread.Sleep(50);
                // The wait above gives up after 100 polls of 50 ms, about 5 s, and the scene is
                // unloaded either way.
                rt.UnloadScene(scene.sceneId);
                rt.Dispose();
            }
            _backend.UseSettings();
            // The scene store may still be written for a moment after the runtime is disposed.
            foreach (var folder in _folders)
                for (int i = 0; i < 40 && (i < 6 || Directory.Exists(folder)); i++)
                {
                    // An IOException from a file still in use is swallowed and the delete is
                    // retried. The loop makes at least 6 attempts, about 300 ms, even after the
                    // folder is gone, in case a late write recreates it. It stops after 40
                    // attempts, about 2 s.
                    try { Directory.Delete(folder, true); }
                    catch (IOException) { }
                    System.Threading.Thread.Sleep(50);
                }
        }

        /// <summary>
        /// A runtime made as the host makes it, on a new data folder, with settings pointing it at the
        /// backend stand-in besides the given ones.
        /// </summary>
        private async Task<(StudioRuntime rt, string data)> NewRuntime(JObject settings = null)
        {
            // CreateTempSubdirectory gives each call its own folder, so runtimes never share a
            // data folder.
            var folder = Directory.CreateTempSubdirectory("live-jobs-").FullName;
            _folders.Add(folder);
            var data = Path.Combine(folder, "data");
            var file = Path.Combine(folder, "settings.json");
            // A PUT to the fixture's /ping path is sent before the runtime is built; its response
            // is not checked.
            await new HttpClient().PutAsync(_backend.Server.BaseUrl + "/ping", new ByteArrayContent(new byte[0]));
            // Given settings are modified in place, and the two keys below overwrite any values
            // already under those keys.
            settings ??= new JObject();
            settings["Urls"] = new JObject { ["LocalBackend"] = _backend.Server.BaseUrl };
            // OpenedScene waits on hasInternetConnectivity, which is tied to this host.
            settings["Core:InternetConnectivityManager:Host"] = _backend.Server.BaseUrl + "/ping";
            File.WriteAllText(file, settings.ToString());
            // The settings must be loaded before CreateStudioRuntime runs, so the runtime is built
            // with them.
            SettingsManager.Load(file);
            // The Wi-Fi manager gets a port from FreePort, and the USB manager gets the Firmware
            // and Logs paths under the data folder, where the USB test places its firmware files.
            return (StudioRuntimeFactory.CreateStudioRuntime(_backend.Logger, AuthEnvironment.Production, data,
                new WiFiManager(FreePort()), new USBManager(Path.Combine(data, "Firmware"), Path.Combine(data, "Logs"))), data);
        }

        /// <summary>
        /// A runtime signed in on the basic plan with a new scene open, as the host drives it.
        /// </summary>
        private async Task<(StudioRuntime, StudioScene)> OpenedScene()
        {
            // Sign-in is attempted only after the runtime reports internet connectivity.
            var (rt, _) = await NewRuntime();
            await BackendFixture.WaitUntil(() => rt.ConnectivityManager.hasInternetConnectivity);
            bool loaded = false;
            // The handler is attached before SignIn, so a dashboard load raised during sign-in is
            // not missed.
            rt.dashboardAPI.onDashboardDataLoaded += (_, _) => loaded = true;
            Assert.True(await rt.loginAPI.SignIn(BackendFixture.Email, BackendFixture.Password));
            await BackendFixture.WaitUntil(() => loaded);
            // The team selected after sign-in owns the new project and scene.
            var teamId = rt.teamAPI.selectedTeamId;
            var project = await rt.dashboardAPI.CreateProject(teamId, "Live");
            var scene = await rt.dashboardAPI.CreateScene(teamId, project.project_id, "Stage");
            // The pair is recorded before it is returned, so Dispose closes it even if the test
            // fails later.
            _opened.Add((rt, await rt.OpenScene(teamId, project.project_id, scene.scene_id)));
            return _opened[^1];
        }

        [Fact]
        public async Task TriggerMessagesStartAndStopRecordingFromXmlDatagrams()
        {
            var starts = new ConcurrentQueue<CommandAPIRecordingInput>();
            var stops = new ConcurrentQueue<CommandAPIRecordingInput>();
            // The server runs without a runtime: it has no world, and start and stop messages go
            // into the two queues.
            using var triggers = new TriggerMessagesServer(s_logger);
            triggers.SetWorld(null, starts.Enqueue, stops.Enqueue);
            var port = FreePort();
            // The test waits on receiveTriggerMessages before sending, so no datagram is sent
            // before the server listens.
            triggers.UpdateTriggerMessagesData(false, true, port);
            await BackendFixture.WaitUntil(() => triggers.receiveTriggerMessages);

            // The Name value of a CaptureStart becomes the recording input's filename.
            SendUdp(port, Encoding.UTF8.GetBytes("<CaptureStart><Name VALUE=\"Take7\"/><TimeCode VALUE=\"00:00:01:00\"/></CaptureStart>"));
            await BackendFixture.WaitUntil(() => starts.Count == 1);
            // The stop carries SetActiveClip True, and the check below expects backToLive to be
            // false for it.
            SendUdp(port, Encoding.UTF8.GetBytes("<CaptureStop><Name VALUE=\"Take7\"/><SetActiveClip VALUE=\"True\"/></CaptureStop>"));
            await BackendFixture.WaitUntil(() => stops.Count == 1);
            Assert.Equal("Take7", starts.Single().filename);
            Assert.True(starts.Single().isStart);
            Assert.False(stops.Single().backToLive);

            // Stopping is confirmed by receiveTriggerMessages turning false.
            triggers.StopTriggerMessages();
            await BackendFixture.WaitUntil(() => !triggers.receiveTriggerMessages);
        }

        [Fact]
        public async Task TriggerMessagesAreRefusedOnTheBasicPlan()
        {
            var (rt, _) = await OpenedScene();
            var port = FreePort();
            rt.StartTriggerMessages(false, true, port);
            // An allowed start binds the port within the call; refused, nothing listens there, so a
            // start message sent to it comes back refused.
            using var sender = new UdpClient(AddressFamily.InterNetwork);
            // Connecting the UDP socket lets an ICMP port-unreachable reply surface as a
            // ConnectionRefused SocketException on the next receive.
            sender.Connect(IPAddress.Loopback, port);
            var start = Encoding.UTF8.GetBytes("<CaptureStart><Name VALUE=\"Take1\"/></CaptureStart>");
            sender.Send(start, start.Length);
            // WaitAsync bounds the wait at 10 s; a timeout or a received datagram would both fail
            // ThrowsAsync.
            var refused = await Assert.ThrowsAsync<SocketException>(() => sender.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
        }

        [Fact]
        public async Task TriggerMessagesIgnoreTheirOwnProcess()
        {
            var starts = new ConcurrentQueue<CommandAPIRecordingInput>();
            using var triggers = new TriggerMessagesServer(s_logger);
            // No stop handler is given, since only starts are sent.
            triggers.SetWorld(null, starts.Enqueue, null);
            var port = FreePort();
            triggers.UpdateTriggerMessagesData(false, true, port);
            await BackendFixture.WaitUntil(() => triggers.receiveTriggerMessages);

            // The test's own process id, which is also the process the server runs in.
            var own = Process.GetCurrentProcess().Id;
            SendUdp(port, Encoding.UTF8.GetBytes($"<CaptureStart><Name VALUE=\"Echo\"/><ProcessID VALUE=\"{own}\"/></CaptureStart>"));
            // Sent after the echo with own + 1 as its id. The test waits for one start and then
            // 100 ms more, so an echo that was wrongly accepted would show up as a second entry
            // and make Single fail.
            SendUdp(port, Encoding.UTF8.GetBytes($"<CaptureStart><Name VALUE=\"Other\"/><ProcessID VALUE=\"{own + 1}\"/></CaptureStart>"));
            await BackendFixture.WaitUntil(() => starts.Count == 1);
            await Task.Delay(100);
            Assert.Equal("Other", starts.Single().filename);
        }

        /// <summary>Sends each suit's hub frames and plays the scene after each round, as the clock does.</summary>
        private static async Task Feed(StudioScene scene, WiFiManager wifi, int frames, params string[] suitIds)
        {
            // Each round sends one packet per suit id with time i * 0.01, so ten rounds span 0 to
            // 0.09.
            for (int i = 0; i < frames; i++)
            {
                foreach (var suitId in suitIds)
                    SendUdp(wifi.Port, SuitPacket(suitId, i * 0.01));
                // The 10 ms pause gives the Wi-Fi receiver time to handle the round before the
                // scene is played at time zero.
                await Task.Delay(10);
                scene.world.PlaybackAtTime(TimeLong.zero);
            }
        }

        [Fact]
        public async Task ATakeOfTwoActorsIsSavedAsAClipGroupAndReopenedFromTheSceneStore()
        {
            var (rt, scene) = await OpenedScene();
            // The runtime's Wi-Fi manager is cast to the concrete type for its Port and
            // StartListening.
            var wifi = (WiFiManager)rt.receiversManager.WifiManager;
            Assert.True(await wifi.StartListening());
            // The first ten rounds come from suits the scene has not seen, and the scene gains one
            // SmartsuitPro root entity per id, two here.
            await Feed(scene, wifi, 10, "S01", "S02");
            await BackendFixture.WaitUntil(() => scene.world.RootEntities.Count(e => e.GetComponent<SmartsuitProComponent>() != null) == 2);
            // ToList copies the suits first, so the loop does not enumerate RootEntities while
            // actors are being created; each suit gets its own new default actor.
            foreach (var suit in scene.world.RootEntities.Select(e => e.GetComponent<SmartsuitProComponent>()).Where(c => c != null).ToList())
                rt.InputPairingManager.PairLiveInputWithActor(scene, (await scene.CreateDefaultAsset(RmpAssetType.Actor)).GetComponent<NewtonComponent>(), suit, false);
            // More rounds are fed after pairing and before recording starts.
            await Feed(scene, wifi, 10, "S01", "S02");
            // The recording starts at time zero under the name DuoTake; the 20 rounds fed while it
            // runs make up the take.
            Assert.True(await scene.worldAnimatorController.Record(TimeLong.zero, "DuoTake"));
            await Feed(scene, wifi, 20, "S01", "S02");
            await scene.worldAnimatorController.StopRecording();
            // The test waits until the clip has finished syncing, not only until it exists, before
            // unloading the scene.
            await BackendFixture.WaitUntil(() => scene.world.animation.sceneAnimationClips.Any(c => c.name == "DuoTake" && c.IsSyncingComplete()));

            // Opened again, the scene reads the take and its two clips back from its store.
            var (teamId, projectId, sceneId) = (scene.teamId, scene.projectId, scene.sceneId);
            rt.UnloadScene(sceneId);
            var reopened = await rt.OpenScene(teamId, projectId, sceneId);
            // The _opened entry is swapped so that Dispose unloads the reopened scene.
            _opened[^1] = (rt, reopened);
            // The reopened take is a ClipGroup, and the group holds two clips.
            var take = Assert.IsType<ClipGroup>(reopened.world.animation.sceneAnimationClips.Single(c => c.name == "DuoTake"));
            Assert.Equal(2, take.GetClips().Count);
        }

        [Fact]
        public async Task WorldReceiverDatagramsReachTheScene()
        {
            var (rt, scene) = await OpenedScene();
            // The receiver comes from the runtime, but the test wires its output to the scene
            // itself.
            var receiver = rt.receiversManager.EntityWorldReceiver;
            int synced = 0;
            // As the host hands each received world to the open scene.
            receiver.onDataProcessed += (_, result) => { if (scene.world.TrySyncLiveInputWorld(result.data)) synced++; };
            var port = FreePort();
            // StartListening must report success on the port from FreePort.
            Assert.True(await receiver.StartListening(port));
            // A separate World acts as the sender: one root entity named Prop, carrying a generic
            // live input with device id P01.
            var input = new World();
            var prop = EntityFactory.CreateAnimatableEntityWithTransform("Prop");
            prop.AddComponent<GenericLiveInputComponent>().SetDeviceID("P01");
            input.AddEntityAsRoot(prop);
            // The first world makes the scene's live entity; each newer one is merged into its live action.
            for (int i = 1; i <= 3; i++)
            {
                // Each send carries a newer liveInputWorldTime of 0.1, 0.2 and 0.3, which
                // TrySyncLiveInputWorld must accept for synced to reach i.
                input.liveInputWorldTime = new TimeLong(i * 0.1);
                SendUdp(port, WorldSerializer.Serialize(input));
                // synced counts only the worlds the scene accepted, so reaching i means the i-th
                // datagram was taken in, not merely received.
                await BackendFixture.WaitUntil(() => synced == i);
                scene.world.PlaybackAtTime(TimeLong.zero);
                // After playback the scene must hold a root entity with the sender's entity name.
                await BackendFixture.WaitUntil(() => scene.world.RootEntities.Any(e => e.name == "Prop"));
            }
        }

        [Fact]
        public async Task LiveStreamingSendsFramesLargerThanADatagramInParts()
        {
            var (rt, scene) = await OpenedScene();
            // A rig of 800 bones: its frame is past what one datagram holds.
            var rig = EntityFactory.CreateAnimatableEntityWithTransform("Rig");
            // The 800 bones are children of the rig, so one root entity carries them all.
            for (int i = 0; i < 800; i++)
                EntityFactory.CreateEntityWithTransform($"Bone {i}").SetParent(rig);
            scene.world.AddEntityAsRoot(rig);
            // Port 0 lets the OS choose a free port, which is read back from LocalEndPoint for the
            // streamer.
            using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // A 1 MiB receive buffer keeps the many parts of one frame from being dropped when
            // they arrive together.
            receiver.Client.ReceiveBufferSize = 1 << 20;
            var streamer = scene.GetStudioLiveStreamer();
            streamer.StartStreaming(((IPEndPoint)receiver.Client.LocalEndPoint).Port);
            // Joins the parts of the next whole frame, as the header at the top of StudioFrameStreamer lays them out.
            async Task<(long number, int parts, JObject frame)> NextFrame()
            {
                // Parts are kept per frame number, so interleaved parts of different frames never
                // mix their payloads.
                var parts = new Dictionary<long, byte[][]>();
                while (true)
                {
                    var received = receiver.ReceiveAsync();
                    // Each receive waits at most 3 s; if the delay finishes first, Assert.Same
                    // fails instead of hanging.
                    Assert.Same(received, await Task.WhenAny(received, Task.Delay(3000)));
                    var datagram = received.Result.Buffer;
                    // Header as read here: bytes 0 to 7 hold the frame number, bytes 8 and 9 the
                    // part index, bytes 10 and 11 the part count, all little endian, and the
                    // payload starts at byte 12.
                    var number = BinaryPrimitives.ReadInt64LittleEndian(datagram);
                    if (!parts.TryGetValue(number, out var frameParts))
                        parts[number] = frameParts = new byte[BinaryPrimitives.ReadUInt16LittleEndian(datagram.AsSpan(10))][];
                    frameParts[BinaryPrimitives.ReadUInt16LittleEndian(datagram.AsSpan(8))] = datagram[12..];
                    // Once every slot is filled, the payloads are joined in index order and parsed
                    // as one UTF-8 JSON object.
                    if (frameParts.All(p => p != null))
                        return (number, frameParts.Length, JObject.Parse(Encoding.UTF8.GetString(frameParts.SelectMany(p => p).ToArray())));
                }
            }
            try
            {
                scene.world.PlaybackAtTime(TimeLong.zero);
                var first = await NextFrame();
                // More than one part shows that the frame was split.
                Assert.True(first.parts > 1);
                // Streaming goes on after the first frame.
                scene.world.PlaybackAtTime(TimeLong.zero);
                // Each NextFrame call starts with an empty part map, so it returns the first frame
                // whose parts all arrive after the call.
                Assert.True((await NextFrame()).number > first.number);
            }
            finally
            {
                // The streamer is stopped in finally, so it stops sending even after a failed
                // assertion.
                streamer.StopStreaming();
            }
        }

        /// <summary>An opened scene with an actor paired, through the runtime, with a suit that sends nothing yet.</summary>
        private async Task<(StudioRuntime, StudioScene, NewtonComponent)> PairedScene()
        {
            var (rt, scene) = await OpenedScene();
            // The actor is made first, so the pairing below has a target.
            var newton = (await scene.CreateDefaultAsset(RmpAssetType.Actor)).GetComponent<NewtonComponent>();
            // A suit as the runtime adds a connected device to the scene.
            var suitEntity = EntityFactory.CreateAnimatableEntityWithTransform("Suit");
            var suit = suitEntity.AddComponent<SmartsuitProComponent>();
            suit.SetDeviceID("S01");
            var suitAnimatable = suitEntity.GetComponent<AnimatableComponent>();
            // The live action holds the suit's animatable under the suit's key and targets it
            // through liveTargetReferenceKey.
            var action = new SmartsuitProLiveAction("Suit", "S01", suitAnimatable) { liveTargetReferenceKey = suit.animatableKey };
            action.AddReference(suit.animatableKey, suitAnimatable);
            // The suit entity and its action are both added as scene elements, and each call must
            // report success.
            Assert.True(await scene.CreateSceneElement(suitEntity, RmpAssetType.Live_Input));
            Assert.True(await scene.CreateSceneElement(action, RmpAssetType.Action));
            // Pairing this one suit must return exactly one result.
            Assert.Single(rt.InputPairingManager.PairLiveInputWithActor(scene, newton, suit, false));
            return (rt, scene, newton);
        }

        [Fact]
        public async Task DevicePairingThroughTheRuntime()
        {
            var (rt, scene, newton) = await PairedScene();
            // Pairing through the runtime marks the actor as paired for body capture and marks the
            // live action as manually paired.
            Assert.True(newton.IsPairedToBodyCapture());
            Assert.True(scene.world.IsLiveActionManuallyPaired(scene.world.animation.sceneLiveActions.Single()));
            rt.InputPairingManager.UnpairDeviceTypeFromActor(InputDeviceTypes.SmartsuitPro, scene, newton, false);
            // The unpaired state is awaited by polling rather than checked right after the call.
            await BackendFixture.WaitUntil(() => !newton.IsPairedToBodyCapture());
        }

        [Fact]
        public async Task CommandApiAnswersEachBasicCommand()
        {
            var (rt, scene, _) = await PairedScene();
            // These counters record what reaches the scene's handlers, apart from the HTTP
            // answers.
            int calibrations = 0;
            var starts = new ConcurrentQueue<CommandAPIRecordingInput>();
            scene.onCalibrateCommand += (s, e) => calibrations++;
            scene.onStartRecordingCommand += (s, e) => starts.Enqueue(e);
            // A stream-socket port, since the command API answers over HTTP.
            var port = FreePort(SocketType.Stream);
            // The key passed here must appear in every request path.
            rt.StartCommandApi("k3y", port);
            try
            {
                using var http = new HttpClient();
                async Task<(HttpStatusCode code, string body)> Post(string command, string body, string key = "k3y")
                {
                    // Requests use the path /v2/{key}/{command}, and the body is sent as plain
                    // string content.
                    var response = await http.PostAsync($"http://127.0.0.1:{port}/v2/{key}/{command}", new StringContent(body));
                    return (response.StatusCode, await response.Content.ReadAsStringAsync());
                }

                // A calibrate request returns OK and raises onCalibrateCommand once.
                Assert.Equal((HttpStatusCode.OK, 1), ((await Post("calibrate", "")).code, calibrations));
                Assert.Equal(HttpStatusCode.OK, (await Post("recording/start", "{\"filename\":\"Take1\"}")).code);
                Assert.Equal("Take1", starts.Single().filename);
                // Nothing records yet (the start only reached the scene's handler), so stop is refused.
                var stop = await Post("recording/stop", "");
                Assert.Equal(HttpStatusCode.NotAcceptable, stop.code);
                Assert.Contains("NO_RECORDING_STARTED", stop.body);
                // The playback body sets is_playing false, current_time 0, playback_speed 1 and
                // change_flag 0.
                var playback = await Post("playback", "{\"is_playing\":false,\"current_time\":0,\"playback_speed\":1,\"change_flag\":0}");
                Assert.Equal(HttpStatusCode.OK, playback.code);
                Assert.Contains("Playback updated", playback.body);
                // Another key or an unknown command is refused.
                Assert.Equal(HttpStatusCode.NotAcceptable, (await Post("recording/start", "", "other")).code);
                // The refused start never reached the handler, so starts still holds only Take1.
                Assert.Single(starts);
                // recording/pause is not an accepted command and is answered with NotAcceptable.
                Assert.Equal(HttpStatusCode.NotAcceptable, (await Post("recording/pause", "")).code);
            }
            finally
            {
                // The API is stopped in finally, so it stops even after a failed assertion.
                rt.StopCommandApi();
            }
        }

        [Fact]
        public async Task UsbSuitTakesFirmwareAndWifiSettingsThroughTheRuntime()
        {
            // The extra setting lists S07 under USB_SUIT_IDS_SETTING, and S07 is the single device
            // found.
            var (rt, data) = await NewRuntime(new JObject { [USBManager.USB_SUIT_IDS_SETTING] = new JArray("S07") });
            // This runtime is not in _opened, so the using declaration is what disposes it.
            using var runtime = rt;
            Directory.CreateDirectory(Path.Combine(data, "Firmware"));
            // Two 64-byte files are placed in Firmware before listening starts; the versions
            // checked after the update, 1.4.2 and 2.0.1, match their names.
            File.WriteAllBytes(Path.Combine(data, "Firmware", "hub_1.4.2.bin"), new byte[64]);
            File.WriteAllBytes(Path.Combine(data, "Firmware", "sensor_2.0.1.bin"), new byte[64]);
            Assert.True(await rt.receiversManager.USBManager.StartListening());
            var suit = rt.JalvorixDeviceManager.Devices.Single();
            // The suit must report a USB connection and new hub firmware.
            Assert.Equal(("S07", true, true), (suit.DeviceID, suit.IsUSBConnected, suit.HasNewHubFirmware));
            await suit.SetSensorsToBoot();
            // Setting the sensors to boot makes RequiresReboot true, and the update below clears
            // it.
            Assert.True(suit.RequiresReboot);

            var update = await suit.UpdateFirmware();
            // Both the hub and sensor images must be reported as updated.
            Assert.Equal((true, true), (update.HubFirmwareUpdated, update.SensorFirmwareUpdated));
            Assert.Equal((new FirmwareVersion(1, 4, 2), new FirmwareVersion(2, 0, 1), false, false),
                (suit.CurrentHubVersion, suit.CurrentSensorVersion, suit.HasNewFirmware, suit.RequiresReboot));

            // The receiver address is loopback on WiFiManager.DEFAULT_PORT.
            var network = new DeviceLibrary.Models.NetworkConfiguration { SSID = "Stage", Password = "secret", RsiBand = RsiBandType.BAND_5, ReceiverIp = IPAddress.Loopback, ReceiverPort = WiFiManager.DEFAULT_PORT };
            Assert.True((await suit.ConnectToWifiNetwork(network)).ConnectedToNetwork);
            await suit.ScanForWifiNetworks();
            Assert.Equal("Stage", suit.NetworkConfiguration.SSID);
            // The scan must list exactly one network, and that network uses band BAND_5.
            Assert.Equal(RsiBandType.BAND_5, suit.ScannedWifiNetworks.Single().RsiBand);
        }

        [Fact]
        public async Task TrackerCommandWithoutAWorldAnswersStudioNotLoaded()
        {
            // The command is built with a null world and a null second argument, and no runtime.
            var tracker = new global::StudioRuntimes.CommandAPI.Commands.TrackerCommand((World)null, null);
            // With no world, a bone_attached request is answered with STUDIO_NOT_LOADED.
            Assert.Equal(CommandApiResponseCodes.STUDIO_NOT_LOADED, (await tracker.ExecuteCommand("{\"bone_attached\":\"HIPS\"}")).response_code);
        }
    }
}
