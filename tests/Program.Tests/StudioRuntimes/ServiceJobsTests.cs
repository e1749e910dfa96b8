/*
 * Each test builds one service either over the shared backend fixture or over a LoopbackServer it
 * starts in-process, then polls with BackendFixture.WaitUntil until the effect shows up on the
 * other side. Every test instance gets its own temp folder, which holds SQLite stores, texture
 * files and settings files and is deleted in Dispose. Tests that swap process-wide state, namely
 * the loaded SettingsManager file and NotificationSystem.notifier, put the previous state back in
 * a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceLibrary.USB;
using DeviceLibrary.WiFi;
using Entities.Persistence.Notifications;
using Entities.Persistence.Texture;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using Jalvorix.Configuration;
using Newtonsoft.Json.Linq;
using Program.Tests.GarmeDor;
using StudioRuntimes;
using StudioRuntimes.Managers;
using StudioRuntimes.Mixpanel;
using StudioRuntimes.Notifications;
using Xunit;

namespace Program.Tests.StudioRuntimes
{
    /// <summary>
    /// The runtime's services: analytics, incidents, updater, connectivity, texture library and
    /// notifications, each against the backend stand-in or a loopback server the test starts.
    /// </summary>
    [Collection("GarmeDor backend")]
    public class ServiceJobsTests : IDisposable
    {
        private readonly BackendFixture _f;
        /// <summary>
        /// xUnit creates a new class instance for each test, so the Guid suffix gives every test a
        /// separate folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "service-jobs-" + Guid.NewGuid());

        public ServiceJobsTests(BackendFixture f)
        {
            // Reapplies the fixture's settings before each test. The maintenance test calls this
            // again to undo the settings file it loads.
            _f = f.UseSettings();
            Directory.CreateDirectory(_folder);
        }

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// Device and client ids are fixed, so tests tell events apart only by name.
        /// </summary>
        private static RmpMixpanelInput Event(string name) =>
            new RmpMixpanelInput { event_name = name, distinct_id = "device-1", client_id = "studio", event_properties = "{}" };

        /// <summary>
        /// Reads the backend's tracked_events collection on each call. A duplicate post of the same
        /// event still counts as tracked.
        /// </summary>
        private bool Tracked(string name) => _f.Server.Col("tracked_events").ToList().Any(e => (string)e["event_name"] == name);

        [Fact]
        public async Task Analytics_EventsQueuedInSqlite_ArePostedToTheBackend_AndLeaveTheStore()
        {
            // One event left in the store by an earlier session, one sent in this one.
            var earlier = new MixpanelDatabase(_folder);
            await earlier.CreateDatabaseIfNotExists();
            // The Guid suffix keeps events posted by other tests against the shared backend from
            // matching.
            var left = "left_over_" + Guid.NewGuid();
            await earlier.StoreNewEvent(Event(left));

            // The system opens the same folder, so it finds the row the earlier database stored.
            using var system = await MixpanelEventPersistenceSystem.CreateAndSetupNewInstance(_f.Logger, _folder, AuthEnvironment.Production, 100);
            var name = "scene_opened_" + Guid.NewGuid();
            await system.publisher.SendMixPanelEvent(Event(name));

            // Waiting for both names proves the leftover row is sent, not only the event raised in
            // this session.
            await BackendFixture.WaitUntil(() => Tracked(left) && Tracked(name));
            // The store reaching zero rows shows sent events are removed. Result blocks inside the
            // predicate because WaitUntil takes a synchronous condition.
            await BackendFixture.WaitUntil(() => system.databaseManager.DatabaseNumberOfEntries().Result == 0);
        }

        /// <summary>
        /// Fake API that reports failure on the first TrackEvents call and success afterwards. It
        /// records event names only for calls that succeed.
        /// </summary>
        private sealed class RefusingOnceApi : IPublicApi
        {
            public readonly ConcurrentQueue<string> Sent = new ConcurrentQueue<string>();
            private int _calls;

            public Task<bool> TrackEvents(RmpBatchEventInput input)
            {
                // Interlocked makes exactly one call see the count of 1, even when the processor
                // calls from several threads.
                if (Interlocked.Increment(ref _calls) == 1) return Task.FromResult(false);
                foreach (var e in input.events) Sent.Enqueue(e.event_name);
                return Task.FromResult(true);
            }
        }

        [Fact]
        public async Task Analytics_ABatchTheBackendRefuses_StaysStored_AndIsSentAgain()
        {
            var database = new MixpanelDatabase(_folder);
            await database.CreateDatabaseIfNotExists();
            await database.StoreNewEvent(Event("export_done"));
            var api = new RefusingOnceApi();
            var processor = new MixpanelEventsProcessor(database, api, TimeSpan.FromMilliseconds(50));

            processor.StartListeningForNewMixpanelEvents();
            try
            {
                // The name appears only after a second, successful call, so the refused batch must
                // have been kept and sent again.
                await BackendFixture.WaitUntil(() => api.Sent.Contains("export_done"));
                // Zero rows afterwards shows the row is removed only after a call succeeds.
                await BackendFixture.WaitUntil(() => database.DatabaseNumberOfEntries().Result == 0);
            }
            finally { processor.StopListeningForNewMixpanelEvents(); }
        }

        [Fact]
        public async Task Incidents_AreListedFromTheBackend_AndTheNewestWithASeverityBecomesActive()
        {
            using var manager = new IncidentManager(_f.Logger, AuthEnvironment.Production);
            // The shared backend's data is expected to make inc-1 the active event.
            await InitializeAndAssertActive(manager, "inc-1");
        }

        /// <summary>Initializes the manager and checks that the given status event became active and was raised as such.</summary>
        private static async Task InitializeAndAssertActive(IncidentManager manager, string id)
        {
            IStatusEvent raised = null;
            // The handler is attached before Initialize so a raise during initialization is
            // captured.
            manager.onActiveStatusEventUpdated += (s, e) => raised = e;
            await manager.Initialize();
            Assert.Equal(id, manager.ActiveStatusEvent?.id);
            // Same, not Equal: the raised argument must be the very object the manager exposes as
            // active.
            Assert.Same(manager.ActiveStatusEvent, raised);
        }

        [Fact]
        public async Task Maintenance_BecomesActive_WhileItIsNotifiedAndNoIncidentHasASeverity()
        {
            // A backend of its own: the shared one holds a Major incident, which wins over any maintenance.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var data = Path.Combine(_folder, "status.json");
            // Only mnt-1 has notify_at in the past (now-60) and time_end in the future (now+3600).
            // mnt-ended finished at now-60, and mnt-soon is not notified until now+300. The one
            // incident has severity None, so it cannot take precedence.
            File.WriteAllText(data, new JObject
            {
                ["incidents"] = new JArray(new JObject { ["id"] = "inc-9", ["title"] = "Resolved outage", ["severity"] = "None", ["state"] = "Resolved", ["created_at"] = now - 600 }),
                ["maintenances"] = new JArray(
                    new JObject { ["id"] = "mnt-ended", ["title"] = "Done", ["notify_at"] = now - 7200, ["time_start"] = now - 3600, ["time_end"] = now - 60 },
                    new JObject { ["id"] = "mnt-soon", ["title"] = "Not told yet", ["notify_at"] = now + 300, ["time_start"] = now + 400, ["time_end"] = now + 900 },
                    new JObject { ["id"] = "mnt-1", ["title"] = "Database upgrade", ["notify_at"] = now - 60, ["time_start"] = now + 600, ["time_end"] = now + 3600 })
            }.ToString());
            // The LoopbackServer is never started. It only supplies a free port for a separate
            // BackendServer fed from the status file.
            using var backend = new BackendServer.Server(new LoopbackServer().Port, null, data).Start();
            var settings = Path.Combine(_folder, "status-settings.json");
            File.WriteAllText(settings, new JObject { ["Urls"] = new JObject { ["LocalBackend"] = backend.BaseUrl } }.ToString());
            SettingsManager.Load(settings);
            IncidentManager manager;
            // The manager is built while the status settings are loaded. The fixture's settings
            // come back in finally straight after, even if construction throws, so later tests are
            // not pointed at this backend.
            try { manager = new IncidentManager(_f.Logger, AuthEnvironment.Production); }
            finally { _f.UseSettings(); }

            using (manager)
                await InitializeAndAssertActive(manager, "mnt-1");
        }

        [Fact]
        public async Task PromoTiles_AreListedForTheSignedInTeam()
        {
            var session = await _f.SignInAsync();
            // Signs in and takes the first team's id, which the promo tile query needs.
            var teamId = (await _f.Client(new RmpApi(_f.Logger, AuthEnvironment.Production), session).ListMyTeamsWithLicenses())[0].team_id;
            _f.Server.Col("promo_tiles").Add(new JObject { ["id"] = "tile-1", ["Name"] = "spring", ["Title"] = "Spring sale", ["Link"] = "/store", ["CreatedAt"] = 1700000000, ["UpdatedAt"] = 1700000000 });

            var tiles = await _f.Client(new TeamApi(_f.Logger, AuthEnvironment.Production), session).ListPromoTiles(new RmpPromoTileInput { team_id = teamId, utc_offset = 60 });
            // Single also fails if the backend lists tile-1 twice.
            Assert.Equal("Spring sale", tiles.Single(t => t.Id == "tile-1").Title);
        }

        [Fact]
        public async Task Incidents_PushedWhileTheRuntimeRunsOnline_BecomeActive()
        {
            // The server answers "/" with 200 even with no files, so it serves as a connectivity
            // host that is always up.
            using var ping = new LoopbackServer().Start();
            var online = await InternetConnectivityManager.CreateAndStartAsync(_f.Logger, new InternetConnectivityManager.Configuration(ping.BaseUrl + "/"));
            var subscriptions = _f.Server.SubscriptionCount;
            using (var rt = StudioRuntimeFactory.CreateStudioRuntime(_f.Logger, AuthEnvironment.Production, _folder,
                       new WiFiManager(0), new USBManager(Directory.CreateDirectory(Path.Combine(_folder, "fw")).FullName, Directory.CreateDirectory(Path.Combine(_folder, "logs")).FullName), online))
            {
                await rt.incidentManager.Initialize();
                // Counting subscriptions before the runtime starts and waiting for the count to
                // grow ensures the runtime is listening before the incident is added.
                await BackendFixture.WaitUntil(() => _f.Server.SubscriptionCount > subscriptions);

                // The incident is added only after initialization, so it can become active only if
                // the running manager picks up the change.
                _f.Server.AddIncident(new JObject { ["id"] = "inc-3", ["title"] = "Sign-in errors", ["severity"] = "Critical", ["state"] = "Investigating", ["created_at"] = 10 });
                await BackendFixture.WaitUntil(() => rt.incidentManager.ActiveStatusEvent?.id == "inc-3");
            }
            ((IDisposable)online).Dispose();
        }

        /// <summary>
        /// Serves files from memory at their paths on 127.0.0.1 while started; stopped, the port
        /// refuses connections.
        /// </summary>
        private sealed class LoopbackServer : IDisposable
        {
            /// <summary>
            /// Keys are unescaped absolute paths, such as "/installers/setup.exe".
            /// </summary>
            public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
            /// <summary>
            /// Chosen once at construction, so Start after Stop listens again at the same BaseUrl.
            /// </summary>
            public readonly int Port;
            /// <summary>
            /// Counts every request, whether it gets 200 or 404. Tests read it to see how many
            /// polls have happened.
            /// </summary>
            public int Requests;
            private HttpListener _listener;

            public LoopbackServer()
            {
                Port = Loopback.FreePort(SocketType.Stream);
            }

            public string BaseUrl => $"http://127.0.0.1:{Port}";

            public LoopbackServer Start()
            {
                // A new HttpListener is created on every Start because Close disposes the previous
                // one.
                _listener = new HttpListener();
                _listener.Prefixes.Add(BaseUrl + "/");
                _listener.Start();
                // The loop captures this listener, not the field, so a restart begins a new loop
                // instead of reviving the old one.
                var listener = _listener;
                _ = Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext c;
                        // GetContextAsync throws once the listener is closed, which ends the loop.
                        try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
                        Interlocked.Increment(ref Requests);
                        // Unescaping lets a request for "/release/Jalvorix%20Studio/..." match the
                        // key stored with a plain space.
                        var found = Files.TryGetValue(Uri.UnescapeDataString(c.Request.Url.AbsolutePath), out var bytes);
                        // The root answers 200 with an empty body. Any other unknown path answers
                        // 404.
                        c.Response.StatusCode = found || c.Request.Url.AbsolutePath == "/" ? 200 : 404;
                        if (found) await c.Response.OutputStream.WriteAsync(bytes);
                        c.Response.Close();
                    }
                });
                return this;
            }

            public void Stop() => _listener?.Close();

            public void Dispose() => Stop();
        }

        /// <summary>
        /// Publishes a manifest and an installer on the given server, builds an updater whose
        /// BaseUrl points there, and returns it with the version info it fetched.
        /// </summary>
        private async Task<(StudioUpdater, IVersionInfo)> UpdaterWithInstaller(LoopbackServer cdn, byte[] installer, string checksum)
        {
            // A major version of 9 is always newer than the updater's own 1.0.0. The random middle
            // part varies the installer file name between calls.
            var version = $"9.{Random.Shared.Next(1000, 9999)}.0";
            var manifest = new JObject
            {
                ["latestVersion"] = version,
                ["allAvailableVersions"] = new JArray(new JObject
                {
                    ["version"] = version, ["title"] = "New release", ["installer_url"] = cdn.BaseUrl + "/installers/setup.exe", ["installer_checksum"] = checksum
                })
            };
            // The manifest path names the Windows platform, which matches RmpUserPlatform.Windows
            // given to the updater.
            cdn.Files["/release/Jalvorix Studio/Win/version_manifest_v2.json"] = Encoding.UTF8.GetBytes(manifest.ToString());
            cdn.Files["/installers/setup.exe"] = installer;

            var settings = new JsonSettings(new JObject { ["StudioUpdater"] = new JObject { ["BaseUrl"] = cdn.BaseUrl } }.ToString());
            var updater = new StudioUpdater(settings, new Version(1, 0, 0), RmpUserPlatform.Windows, AuthEnvironment.Production);
            return (updater, await updater.GetVersionInfoAsync());
        }

        [Fact]
        public async Task Updater_FindsANewerVersionInTheManifest_AndDownloadsItsInstaller()
        {
            using var cdn = new LoopbackServer().Start();
            var installer = Encoding.UTF8.GetBytes("installer bytes");
            // The checksum is the lowercase hex MD5 of the exact installer bytes, so the download
            // should be accepted.
            var (updater, info) = await UpdaterWithInstaller(cdn, installer, Convert.ToHexStringLower(MD5.HashData(installer)));
            using var _ = updater;

            Assert.True(updater.NewVersionAvailable);
            Assert.Equal("New release", info.Title);
            var path = await updater.DownloadInstallerAsync(info);
            try
            {
                Assert.Equal(installer, File.ReadAllBytes(path));
                cdn.Files.Clear();
                // With the files cleared, a new download would fail, so getting the same path back
                // shows the existing file was checked and reused.
                Assert.Equal(path, await updater.DownloadInstallerAsync(info)); // a valid earlier download is kept
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public async Task Updater_RefusesAnInstallerWhoseMd5DoesNotMatch()
        {
            using var cdn = new LoopbackServer().Start();
            // The checksum is computed from a different byte array, so the downloaded bytes cannot
            // match it.
            var (updater, info) = await UpdaterWithInstaller(cdn, Encoding.UTF8.GetBytes("tampered"), Convert.ToHexStringLower(MD5.HashData(new byte[] { 1 })));
            using var _ = updater;

            await Assert.ThrowsAsync<Exception>(() => updater.DownloadInstallerAsync(info));
            // Removes the temp file named after this version, in case the refused download left it
            // behind.
            File.Delete(Path.Combine(Path.GetTempPath(), $"Jalvorix Studio v{info.Version}.exe"));
        }

        [Fact]
        public async Task Connectivity_FollowsTheHostGoingDownAndUp()
        {
            using var host = new LoopbackServer().Start();
            var settings = new JsonSettings(new JObject
            {
                ["Core"] = new JObject { ["InternetConnectivityManager"] = new JObject
                {
                    ["Host"] = host.BaseUrl + "/", ["CheckEveryIntervalMS"] = 100, ["CheckIntervalWhenOfflineMS"] = 100, ["DurationToCheckBetweenStatesMS"] = 200, ["RequestTimeoutMS"] = 1000
                } }
            }.ToString());
            var manager = await InternetConnectivityManager.CreateAndStartAsync(_f.Logger, InternetConnectivityManager.Configuration.Get(settings, "Core:InternetConnectivityManager"));
            var changes = new ConcurrentQueue<bool>();
            manager.onInternetConnectivityChanged += (s, online) => changes.Enqueue(online);
            try
            {
                Assert.True(manager.hasInternetConnectivity);

                // The first check of the polling loop sets the state without an event; stop after it.
                await BackendFixture.WaitUntil(() => host.Requests >= 3);
                // Closing the listener makes the port refuse connections, which the manager should
                // treat as offline.
                host.Stop();
                await BackendFixture.WaitUntil(() => changes.Contains(false));
                Assert.False(manager.hasInternetConnectivity);

                host.Start();
                // Waits until the most recent event reports online again.
                await BackendFixture.WaitUntil(() => changes.LastOrDefault());
                // Exactly [false, true] means one event per transition, with no repeats while the
                // host was down or after it came back.
                Assert.Equal(new[] { false, true }, changes.ToArray());
            }
            finally { ((IDisposable)manager).Dispose(); }
        }

        [Fact]
        public void TextureLibrary_AddsATexture_FindsItAfterARestart_AndRemovesIt()
        {
            var texture = Path.Combine(_folder, "skin.png");
            File.WriteAllBytes(texture, new byte[] { 137, 80, 78, 71, 1, 2, 3 });
            var library = new LocalTextureLibrary(_folder, _f.Logger);
            // The MD5 is taken before adding and then serves as the key for lookup and deletion.
            var md5 = library.GetMd5(texture);

            var stored = library.AddTextureFileToLibrary(texture);
            // The stored name is the base name, an underscore, the MD5, then the extension:
            // skin.png becomes skin_<md5>.png.
            Assert.Equal(Path.Combine(library.LibraryDirectory, $"skin_{md5}.png"), stored);
            // Adding the same file again returns the existing path.
            Assert.Equal(stored, library.AddTextureFileToLibrary(texture));

            // A new instance over the same folder finds the texture, so the library is rebuilt
            // from disk.
            var reopened = new LocalTextureLibrary(_folder, _f.Logger);
            Assert.Equal(stored, reopened.GetLocalTexturePath(md5));
            Assert.True(reopened.DeleteTextureFromLibrary(md5));
            Assert.False(File.Exists(stored));
            // After deletion, the library no longer matches even the original source file.
            Assert.False(reopened.LibraryContainsTextureFile(texture));
        }

        [Fact]
        public void Notifications_RaisedThroughTheSystem_AreListedByTheStudioManager_UntilRemoved()
        {
            // notifier is static, so the previous value is saved here and restored in finally for
            // other tests.
            var previous = NotificationSystem.notifier;
            var manager = new StudioNotificationManager();
            NotificationSystem.notifier = manager;
            try
            {
                INotification added = null;
                manager.Notifications.onItemAdded += (s, n) => added = n;
                // Log returns the notification it raised, which is then compared by reference with
                // what the manager received.
                var notification = NotificationSystem.Log("Deleted <b>Take 1</b> successfully.", NotificationType.Success);

                Assert.Same(notification, added);
                Assert.Contains(notification, manager.Notifications);
                NotificationSystem.RemoveNotification(notification);
                Assert.DoesNotContain(notification, manager.Notifications);
            }
            finally { NotificationSystem.notifier = previous; }
        }
    }
}
