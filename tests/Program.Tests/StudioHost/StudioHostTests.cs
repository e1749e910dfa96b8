/*
 * End-to-end tests that start StudioHost.Host instances against a local backend. They drive the
 * hosts through UDP device ports, the HTTP command API and console commands, and poll until the
 * expected state appears. Settings writes each start's settings file with fresh ports. A start
 * given a users file runs the backend; one without uses the backend another start runs on the same
 * port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using DeviceLibrary;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Connection.Receivers;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using Entities.Pipeline;
using EntityTypes.CommandApiTypes;
using EntityTypes.RemoteAPI;
using GarmeDor.models.assets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StudioRuntimes.FileAPI.Scene.Persistence;
using Xunit;
using static Program.Tests.Loopback;

namespace Program.Tests.StudioHost
{
    /// <summary>
    /// DisableParallelization keeps other test collections from running while these hosts are up.
    /// </summary>
    [CollectionDefinition("StudioHost", DisableParallelization = true)]
    public class StudioHostCollection { }

    [Collection("StudioHost")]
    public class StudioHostTests
    {
        private static async Task Until(Func<Task<bool>> condition)
        {
            // Up to 300 checks with a 100 ms sleep after each failing one, about 30 seconds in
            // all; Thread.Sleep blocks the calling thread while it waits.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
                if (await condition()) return;
            Assert.Fail("timed out");
        }

        /// <summary>
        /// Writes the settings of one start into its folder: the user, free ports, and the backend at 127.0.0.1:backend, which
        /// this start runs when it names a users file. Gives the file and the StudioHost keys.
        /// </summary>
        private static (string file, JObject host) Settings(string folder, int backend, string user, string usersFile = null)
        {
            Directory.CreateDirectory(folder);
            // BackendPort is 0 when no users file is named, so this start runs no backend and
            // relies on one that another start runs at the backend port.
            var host = new JObject { ["BackendPort"] = usersFile == null ? 0 : backend, ["UsersFile"] = usersFile, ["User"] = $"{user}@studio.example", ["Password"] = "pass-word-7" };
            // Each listed port gets its own free TCP port; the test reads the chosen ports back
            // from the returned object.
            foreach (var port in new[] { "CommandApiPort", "HubPort", "TriggerPort", "FaceCapturePort", "WorldReceiverPort" })
                host[port] = FreePort(SocketType.Stream);
            var settings = Path.Combine(folder, "settings.json");
            // Every backend-facing URL, including the connectivity check host and the updater
            // base, points at the same local port, and trigger messages broadcast on loopback.
            File.WriteAllText(settings, new JObject
            {
                ["StudioHost"] = host,
                ["Urls"] = new JObject { ["LocalBackend"] = $"http://127.0.0.1:{backend}" },
                ["Core"] = new JObject { ["InternetConnectivityManager"] = new JObject { ["Host"] = $"http://127.0.0.1:{backend}/motion-library/catalogue" } },
                ["StudioUpdater"] = new JObject { ["BaseUrl"] = $"http://127.0.0.1:{backend}/cdn-studio" },
                ["TriggerMessages"] = new JObject { ["BroadcastAddress"] = "127.0.0.1" }
            }.ToString());
            return (settings, host);
        }

        /// <summary>
        /// One users-file record; team stays null unless given, and both tests use the same
        /// password.
        /// </summary>
        private static JObject User(string id, string name, string team = null) => new JObject
        {
            ["username"] = id, ["email"] = $"{name}@studio.example", ["password"] = "pass-word-7", ["given_name"] = name, ["confirmed"] = true, ["team"] = team
        };

        [Fact]
        public async Task PairingPassesOverARefusedFaceDevice_AWorldDatagramReachesTheScene_CommandApiRecordsTwoTakesWithACalibrationBetweenIntoTheSceneStore_RefusesInfoOnTheBasicPlan_AndAConsoleCommandReports()
        {
            var folder = Path.Combine(Path.GetTempPath(), "studiohost-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "users.json"), new JArray(User("6f1c2d3e-0000-4000-8000-00000000000b", "grace")).ToString());
            // Naming users.json makes this start run its own backend on a fresh port.
            var (settings, hostSettings) = Settings(folder, FreePort(SocketType.Stream), "grace", "users.json");
            int api = (int)hostSettings["CommandApiPort"], hub = (int)hostSettings["HubPort"];

            var data = Path.Combine(folder, "data");
            var written = new StringWriter();
            // The host writes output from other threads; Written reads the text under a lock on
            // the synchronized wrapper.
            var output = TextWriter.Synchronized(written);
            using (var host = await global::StudioHost.Host.Start(data, settings, output))
            using (var udp = new UdpClient())
            using (var sending = new CancellationTokenSource())
            using (var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{api}/v2/1234/") })
            {
                // Sends a packet from suit S001 about every 10 ms until cancelled, with timestamps
                // starting at 1.000 s and rising 0.01 s per packet, so the suit stays live through
                // pairing and both takes.
                _ = Task.Run(async () =>
                {
                    for (uint ms = 1000; !sending.IsCancellationRequested; ms += 10)
                    {
                        await udp.SendAsync(SuitPacket("S001", ms / 1000.0), new IPEndPoint(IPAddress.Loopback, hub));
                        await Task.Delay(10);
                    }
                });
                // A face device, which the basic plan refuses, is passed over and the suit paired.
                var face = new NewtonsoftJsonSerializer();
                // The face frame is serialized and nested inside a RemoteApiMessage, which is
                // serialized into the datagram.
                SendUdp((int)hostSettings["FaceCapturePort"], face.Serialize(new RemoteApiMessage { payload = face.Serialize(new FaceFrameDTO { UserProductID = "F001", TimeStamp = 1, headRotation = Quaternion.Identity }) }));
                await Until(() => Task.FromResult(host.Runtime.InputPairingManager.HasAnyPairableInputDevice(InputDeviceTypes.FaceCapture, host.Scene.world)));
                // Pairing is retried until at least one device is paired.
                await Until(async () => await host.PairDevices() > 0);
                // A world sent to the world port reaches the open scene.
                var world = new World();
                // The prop carries a live input component with device id P01; its name is how the
                // test finds it in the scene.
                var prop = EntityFactory.CreateAnimatableEntityWithTransform("Sent prop");
                prop.AddComponent<GenericLiveInputComponent>().SetDeviceID("P01");
                world.AddEntityAsRoot(prop);
                SendUdp((int)hostSettings["WorldReceiverPort"], WorldSerializer.Serialize(world));
                await Until(() => Task.FromResult(host.Scene.world.RootEntities.Any(e => e.name == "Sent prop")));

                // The first root entity whose NewtonComponent reports it can be calibrated; the
                // calibration steps below act on it.
                var actor = host.Scene.world.RootEntities.Select(e => e.GetComponent<NewtonComponent>()).First(n => n != null && n.IsCalibratable(out _));

                string Written()
                {
                    lock (output) return written.ToString();
                }

                async Task Take(string name)
                {
                    // Each take is started and stopped through the command API with its name and a
                    // timecode. Both calls must return 200, and the host's recording flag is
                    // awaited each way so the next step waits for the host.
                    var start = await http.PostAsync("recording/start", new StringContent($"{{\"filename\":\"{name}\",\"time\":\"00:00:00:00\"}}"));
                    Assert.Equal(HttpStatusCode.OK, start.StatusCode);
                    await Until(() => Task.FromResult(host.Scene.worldAnimatorController.isRecording));
                    // Half a second of suit packets goes into each take.
                    await Task.Delay(500);
                    var stop = await http.PostAsync("recording/stop", new StringContent($"{{\"filename\":\"{name}\",\"time\":\"00:00:00:50\"}}"));
                    Assert.Equal(HttpStatusCode.OK, stop.StatusCode);
                    await Until(() => Task.FromResult(!host.Scene.worldAnimatorController.isRecording));
                }

                // Two takes in a row, the actor calibrated between them.
                await Take("Host take");
                // After a take the actor is expected to need calibration, and the calibrate call
                // must clear that.
                Assert.True(actor.NeedsCalibration());
                Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("calibrate", new StringContent(""))).StatusCode);
                await Until(() => Task.FromResult(!actor.NeedsCalibration()));
                await Take("Second take");

                var info = await http.PostAsync("info", new StringContent(""));
                // On the basic plan, info is refused with 406 and a response code naming the
                // subscription plan.
                Assert.Equal(HttpStatusCode.NotAcceptable, info.StatusCode);
                Assert.Equal(CommandApiResponseCodes.NOT_SUPPORTED_IN_SUBSCRIPTION_PLAN,
                    JsonConvert.DeserializeObject<ResponseMessage>(await info.Content.ReadAsStringAsync()).response_code);

                var scene = host.Scene;
                // Opens the SQLite scene store in the host's data folder, keyed by the open
                // scene's ids, to check that both takes were saved.
                var store = await SQLiteScenePersistence.Create(data, scene.teamId, scene.projectId, scene.sceneId);
                await Until(async () => (await store.LoadSceneData(scene.teamId, scene.projectId, scene.sceneId)).sceneAssets.Count(a => a.name is "Host take" or "Second take") == 2);
                await Until(() => Task.FromResult(!scene.postProcessController.isFirstPassInProgress && !scene.postProcessController.isSecondPassInProgress));
                // Sending stops only after both takes are stored and post-processing has no pass
                // in progress.
                sending.Cancel();

                await host.RunLine("team-session-cache-debug");
                // The console command's report is awaited in the captured output as two numbers in
                // the SSC and TC form.
                await Until(() => Task.FromResult(System.Text.RegularExpressions.Regex.IsMatch(Written(), @"SSC:\d+ - TC:\d+")));
            }
            // Deletion is best effort: an IOException leaves the folder in place without failing
            // the test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public async Task TwoStartsOfOneTeamSeeWhatTheOtherAddsToTheOpenScene()
        {
            var folder = Path.Combine(Path.GetTempPath(), "studiohost-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // Both users belong to one team, so both starts work on that team's open scene.
            File.WriteAllText(Path.Combine(folder, "users.json"), new JArray(
                User("6f1c2d3e-0000-4000-8000-00000000000c", "hedy", "Studio team"), User("6f1c2d3e-0000-4000-8000-00000000000d", "alan", "Studio team")).ToString());
            int backend = FreePort(SocketType.Stream);
            // The first start names the users file one level above its own folder and so runs the
            // backend. It is created first because the second start, with no users file, uses that
            // backend.
            using (var first = await global::StudioHost.Host.Start(Path.Combine(folder, "first", "data"), Settings(Path.Combine(folder, "first"), backend, "hedy", "../users.json").file, TextWriter.Null))
            using (var second = await global::StudioHost.Host.Start(Path.Combine(folder, "second", "data"), Settings(Path.Combine(folder, "second"), backend, "alan").file, TextWriter.Null))
            {
                // Each start adds an asset, and the test waits until the other start's world holds
                // an entity with that asset's guid.
                var prop = await first.Scene.CreateDefaultAsset(RmpAssetType.Prop);
                await Until(() => Task.FromResult(second.Scene.world.GetEntityByID(prop.guid) != null));
                var actor = await second.Scene.CreateDefaultAsset(RmpAssetType.Actor);
                await Until(() => Task.FromResult(first.Scene.world.GetEntityByID(actor.guid) != null));
            }
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
