/*
 * Integration tests that drive the studio runtime against the shared backend fixture of the
 * "GarmeDor backend" collection. Each test instance gets its own temporary folder and a settings
 * file that points the runtime at the fixture's server. Helpers build runtimes over subfolders of
 * that folder, sign them in and wait for the dashboard to load, then create projects and scenes.
 * The tests cover the offline sign-in window, device seats, undo and redo with persistence, the
 * syncing variants, presets and export entitlements. Dispose restores the fixture's settings and
 * removes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;
using Entities.Persistence.Texture;
using Entities.Pipeline;
using EntityTypes.Enums;
using EntitiesExporters.Export;
using EntitiesExporters.FbxSdkWrapper;
using GarmeDor.models.assets;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;
using Jalvorix.Configuration;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Program.Tests.GarmeDor;
using StudioRuntimes;
using StudioRuntimes.Exceptions;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Dashboard.Persistence;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Login;
using StudioRuntimes.Login.Persistence;
using StudioRuntimes.Managers;
using StudioRuntimes.Presets;
using StudioRuntimes.Syncing;
using StudioRuntimes.TransformHandles;
using Xunit;

namespace Program.Tests.StudioRuntimes
{
    /// <summary>
    /// The runtime's jobs as the host drives them, against the backend stand-in: offline window,
    /// teams and the device seat, scene editing, virtual-server syncing, presets and export.
    /// </summary>
    [Collection("GarmeDor backend")]
    public sealed class RuntimeJobsTests : IDisposable
    {
        /// <summary>
        /// The fixture is shared by every test in the collection, so its backend state carries over
        /// between tests. Names are therefore made unique with Guids.
        /// </summary>
        private readonly BackendFixture _fx;
        /// <summary>
        /// A fresh Guid per test instance keeps each test's SQLite stores and exported files apart
        /// from every other test's.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "runtime-jobs-" + Guid.NewGuid());

        public RuntimeJobsTests(BackendFixture fx)
        {
            _fx = fx;
            Directory.CreateDirectory(_folder);
            // The fixture's settings, plus a connectivity host on the stand-in for the variants
            // that make their own connectivity manager.
            using (var http = new HttpClient())
                http.PutAsync(fx.Server.BaseUrl + "/ping", new ByteArrayContent(new byte[] { 1 })).Result.EnsureSuccessStatusCode();
            // The settings file sits inside the test folder, so Dispose deletes it along with
            // everything else.
            var settings = Path.Combine(_folder, "settings.json");
            // "Urls" is a nested object, while the connectivity host uses a flat colon-separated
            // key. Both forms are written as the settings loader receives them.
            File.WriteAllText(settings, new JObject
            {
                ["Urls"] = new JObject { ["LocalBackend"] = fx.Server.BaseUrl },
                ["Core:InternetConnectivityManager:Host"] = fx.Server.BaseUrl + "/ping"
            }.ToString());
            // This static load replaces the settings the fixture applied. Dispose calls the
            // fixture's UseSettings to reapply them for the next test.
            SettingsManager.Load(settings);
        }

        public void Dispose()
        {
            _fx.UseSettings();
            // Microsoft.Data.Sqlite pools connections, and pooled connections keep their database
            // files open. Clearing the pools first lets the directory delete below remove those
            // files.
            SqliteConnection.ClearAllPools();
            // A delete that fails with IOException is ignored, so leftover temporary files never
            // fail a test that has already passed.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// A connectivity manager with a fixed answer. Its change event ignores subscribers and
        /// start and stop do nothing, so the runtime never sees connectivity change during a test.
        /// </summary>
        private sealed class Connectivity : IInternetConnectivityManager
        {
            public Connectivity(bool online) => hasInternetConnectivity = online;
            public event EventHandler<bool> onInternetConnectivityChanged { add { } remove { } }
            public bool hasInternetConnectivity { get; }
            public void StartCheckingForInternetConnectivityChange() { }
            public void StopCheckingForInternetConnectivityChange() { }
            public void Dispose() { }
        }

        /// <summary>
        /// Maps a name to a subfolder of this test's folder. Two runtimes given the same name share
        /// their stored data.
        /// </summary>
        private string Data(string name) => Path.Combine(_folder, name);

        /// <summary>
        /// Signs in (with password, or with the stored refresh token) and waits until the runtime
        /// has loaded teams and the dashboard.
        /// </summary>
        private static async Task<T> SignIn<T>(T rt, bool withRefreshToken = false) where T : StudioRuntimeCore
        {
            // RunContinuationsAsynchronously keeps the test's continuation from running inline on
            // the thread that raises onDashboardDataLoaded.
            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before sign-in starts, so a dashboard load that finishes
            // during sign-in is still caught.
            rt.dashboardAPI.onDashboardDataLoaded += (_, _) => loaded.TrySetResult(true);
            Assert.True(withRefreshToken
                ? await rt.loginAPI.SignInWithRefreshToken()
                : await rt.loginAPI.SignIn(BackendFixture.Email, BackendFixture.Password));
            // The load must finish within 20 seconds. If the delay wins the race, Assert.Same
            // fails.
            Assert.Same(loaded.Task, await Task.WhenAny(loaded.Task, Task.Delay(20000)));
            return rt;
        }

        /// <summary>
        /// Creates a production-environment runtime over a named data subfolder with a fixed
        /// connectivity answer (online unless told otherwise), then signs it in with the password.
        /// </summary>
        private Task<StudioRuntime> Runtime(string folder, bool online = true) =>
            SignIn(StudioRuntimeFactory.CreateStudioRuntime(_fx.Logger, AuthEnvironment.Production, Data(folder), null, null, new Connectivity(online)));

        private static async Task<(TeamId team, ProjectId project, SceneId scene)> NewScene(StudioRuntimeCore rt)
        {
            // The team selected during sign-in owns every project and scene this helper creates.
            var team = rt.teamAPI.selectedTeamId;
            // The Guid in the name keeps project names distinct on the shared backend.
            var project = await rt.dashboardAPI.CreateProject(team, "Project " + Guid.NewGuid());
            var scene = await rt.dashboardAPI.CreateScene(team, project.project_id, "Scene");
            return (team, project.project_id, scene.scene_id);
        }

        /// <summary>
        /// Builds a token with three dot-separated segments. Only the middle one carries data: an
        /// "iat" claim in Unix seconds, base64url encoded with padding trimmed and + and /
        /// replaced. For example, issuedAt two hours ago gives iat equal to now minus 7200.
        /// </summary>
        private static string Jwt(DateTime issuedAt) => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            new JObject { ["iat"] = new DateTimeOffset(issuedAt).ToUnixTimeSeconds() }.ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

        [Fact]
        public async Task Offline_sign_in_with_the_stored_refresh_token_is_allowed_within_the_teams_window()
        {
            (await Runtime("offline")).Dispose();

            // Same "offline" folder as the runtime disposed above, so the refresh token that
            // runtime stored is read back. Connectivity is reported as offline.
            using var offline = StudioRuntimeFactory.CreateStudioRuntime(_fx.Logger, AuthEnvironment.Production, Data("offline"), null, null, new Connectivity(false));
            // Sign-in succeeds without the backend, because the stored session is within the teams
            // window.
            Assert.True(await offline.loginAPI.SignInWithRefreshToken());
            Assert.True(offline.loginAPI.isSignedIn);
        }

        /// <summary>
        /// An offline StudioLoginAPI over a stored session; no team is stored, so the 50-minute
        /// default window holds.
        /// </summary>
        private async Task<StudioLoginAPI> OfflineLogin(DateTime issuedAt, DateTime refreshExpiry)
        {
            // The session is saved through one LoginPersistence and read through a second one over
            // the same folder. Only what reaches the disk can be seen by the login API.
            await new LoginPersistence(_folder, false).SaveUserSession(new UserSession
            {
                userId = UserId.New(), accessToken = Jwt(issuedAt), refreshToken = "refresh", refreshExpirationTime = refreshExpiry
            });
            // Connectivity is offline, so SignInWithRefreshToken has to decide from the stored
            // session alone.
            return new StudioLoginAPI(_fx.Logger, AuthEnvironment.Production, new LoginPersistence(_folder, false), null, new Connectivity(false));
        }

        [Fact]
        public async Task Offline_sign_in_past_the_window_is_refused_and_reported()
        {
            // Issued two hours ago, beyond the 50-minute default window. The refresh session still
            // has a day left, so the window alone causes the refusal.
            var login = await OfflineLogin(DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddDays(1));
            var expired = false;
            // onOfflineLicenseExpired is the signal the host gets when an offline sign-in is
            // refused for being past the window.
            login.onOfflineLicenseExpired += (_, _) => expired = true;

            Assert.False(await login.SignInWithRefreshToken());
            Assert.True(expired);
            Assert.False(login.isSignedIn);
        }

        [Fact]
        public async Task Offline_sign_in_within_the_window_is_refused_once_the_refresh_session_has_expired()
        {
            // Issued five minutes ago, inside the 50-minute window, but the refresh session
            // expired a minute ago. The expiry alone causes the refusal.
            var login = await OfflineLogin(DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(-1));
            Assert.False(await login.SignInWithRefreshToken());
            Assert.False(login.isSignedIn);
        }

        [Fact]
        public async Task Teams_load_and_a_second_device_is_refused_the_basic_plans_one_seat()
        {
            using var rt = await Runtime("seat");
            var team = rt.teamAPI.selectedTeamId;
            Assert.NotNull(team);
            Assert.Contains(rt.teamAPI.rootData.teams, t => t.team_id == team);
            // The signed-in runtime has already claimed a device for the team's single seat.
            Assert.NotNull(rt.deviceLimitManager.GetCurrentDevice());

            // A second device manager on the same session under another device name competes for
            // that one seat.
            var second = new DeviceLimitManager(rt.session, "second-device");
            var full = false;
            second.onSignInTeamIsFull += (_, _) => full = true;
            // Access for the second device comes back null, because the seat is taken.
            Assert.Null(await second.InvokeDeviceAccess(team));
            // Selecting the team from the second device fails and raises onSignInTeamIsFull.
            Assert.False(await second.HandleSelectTeam(team));
            Assert.True(full);
        }

        [Fact]
        public async Task A_scene_edit_is_undone_redone_and_kept_in_the_scene_store_across_unload_and_reopen()
        {
            using var rt = await Runtime("scene");
            var (team, project, sceneId) = await NewScene(rt);
            var otherTeam = TeamId.New();
            // Opening with a team other than the selected one throws before any scene is loaded.
            // The message names both the wrong team and the expected one.
            var mismatch = await Assert.ThrowsAsync<TeamMismatchException>(() => rt.OpenScene(otherTeam, project, sceneId));
            Assert.Equal($"Invalid team id provided: {otherTeam}. Expected: {team}", mismatch.Message);
            var scene = await rt.OpenScene(team, project, sceneId);
            // The default prop's name is "Prop", which the undo step below returns to.
            var prop = await scene.CreateDefaultAsset(RmpAssetType.Prop);

            // Each step's asset rename is stored in the background and then applied to the entity
            // too, so every step is awaited until the entity shows it, as between a user's clicks.
            scene.RenameEntity(prop, "Box");
            await BackendFixture.WaitUntil(() => prop.name == "Box");
            scene.Undo();
            await BackendFixture.WaitUntil(() => prop.name == "Prop");
            await Task.Delay(300);
            scene.Redo();
            await BackendFixture.WaitUntil(() => prop.name == "Box");
            await Task.Delay(500);

            // UnloadScene returns true for a scene that was open. The reopened scene is a new
            // instance loaded from the scene store, so its "Box" name shows that the redo was
            // stored.
            Assert.True(rt.UnloadScene(sceneId));
            var reopened = await rt.OpenScene(team, project, sceneId);
            Assert.NotSame(scene, reopened);
            Assert.Equal("Box", reopened.world.GetEntityByID(prop.guid).name);
        }

        [Fact]
        public async Task A_drag_through_a_transform_handle_is_one_undo_step_and_a_cancelled_drag_none()
        {
            using var rt = await Runtime("handle");
            var (team, project, sceneId) = await NewScene(rt);
            var scene = await rt.OpenScene(team, project, sceneId);
            var prop = await scene.CreateDefaultAsset(RmpAssetType.Prop);
            // The undo stack's size before the drag is the baseline for counting steps.
            int steps = scene.UndoStack.Count;

            // Position handles are requested through the entity with the scene, so the drag's
            // result lands on that scene's undo stack.
            Assert.True(prop.TryRequestTransformHandle(TransformType.Position, scene, out var handle, out _));
            // Continuous updates move the prop as the drag goes on. Only the final position
            // (2,0,0) is kept when the drag commits.
            handle.UpdateContinuous(new Vector3(1, 0, 0));
            handle.UpdateContinuous(new Vector3(2, 0, 0));
            handle.Commit();
            // Two updates and a commit add exactly one undo step: the count goes from steps to
            // steps + 1.
            Assert.Equal((new Vector3(2, 0, 0), steps + 1), (prop.transform.localPosition, scene.UndoStack.Count));
            // A drag that is cancelled puts the prop back at (2,0,0) and adds no step, as the next
            // assertion checks.
            handle.UpdateContinuous(new Vector3(5, 0, 0));
            handle.Cancel();
            Assert.Equal((new Vector3(2, 0, 0), steps + 1), (prop.transform.localPosition, scene.UndoStack.Count));
            scene.Undo();
            // A single undo takes back the whole committed drag, back to the origin where the
            // default prop started.
            Assert.Equal(Vector3.Zero, prop.transform.localPosition);
        }

        /// <summary>A new actor and a take of it with one keys layer, stored in the scene.</summary>
        private static async Task<(NewtonComponent, ActorClip)> TakeOfANewActor(StudioScene scene)
        {
            // The actor's NewtonComponent is both the clip's owner and, through its
            // animatableComponent, the target of the clip's layers.
            var newton = (await scene.CreateDefaultAsset(RmpAssetType.Actor)).GetComponent<NewtonComponent>();
            var clip = new ActorClip(newton) { name = "Walk" };
            clip.AddTimeActionLayerWithTarget("Keys", newton.animatableComponent);
            // The clip is stored as a Take element. The assertion requires the store to report
            // success.
            Assert.True(await scene.CreateSceneElement(clip, RmpAssetType.Take));
            return (newton, clip);
        }

        [Fact]
        public async Task A_layers_creation_is_undone_and_redone_while_a_panel_holds_its_detail_and_the_removal_is_kept()
        {
            using var rt = await Runtime("layer");
            var (team, project, sceneId) = await NewScene(rt);
            var scene = await rt.OpenScene(team, project, sceneId);
            var (newton, clip) = await TakeOfANewActor(scene);
            // Each step is awaited until its changes are stored, as between a user's clicks.
            var stored = 0;
            // The counter goes up on each sync request. Interlocked and Volatile are used because
            // the event may be raised on another thread.
            scene.sceneAPI.onSyncRequested += (_, _) => Interlocked.Increment(ref stored);
            async Task Step(Action step)
            {
                // Step records the count, runs the action and waits until at least one more sync
                // request has been raised after it.
                var before = Volatile.Read(ref stored);
                step();
                await BackendFixture.WaitUntil(() => Volatile.Read(ref stored) > before);
            }

            // Adds a second layer, so the clip now holds "Keys" at index 0 and "Extra" at index 1.
            await Step(() => scene.CreateLayer(clip, typeof(TimeActionInstanceLayer), "Extra", newton.animatableComponent));
            // The panel is built while the layer exists and is kept through the undo and redo
            // below, as an open panel would be.
            var panel = ExposedPropertyFactory.GetProperties(clip, scene.world);
            // The path "layers", 1 addresses the new layer's detail. It must be found before the
            // undo removes the layer.
            var layerDetail = ExposedPropertyFactory.GetProperty<BaseExposedDetail>(clip, scene.world, new object[] { "layers", 1 });
            Assert.NotNull(layerDetail);
            await Step(scene.Undo);
            await Step(scene.Redo);
            await Step(scene.Undo);
            // After undo, redo and undo, nothing is left to undo. The take's creation is not on
            // the stack.
            Assert.False(scene.CanUndo);
            Assert.Single(clip.GetLayers());
            // The panel built before the undo now lists a single layer, so the detail it held was
            // dropped when the layer was removed.
            Assert.Single(panel.FindDetail<ExposedEventListContainer>("layers").nestedDetails);

            Assert.True(rt.UnloadScene(sceneId));
            var reopened = await rt.OpenScene(team, project, sceneId);
            // After unload and reopen only "Keys" remains, so the removal reached the scene store.
            Assert.Single(reopened.world.GetAnimationClipByID(clip.guid).GetLayers());
        }

        [Fact]
        public async Task The_virtual_server_variant_syncs_a_scenes_assets_into_its_server_folder()
        {
            // This variant builds its own connectivity manager. The constructor's settings point
            // its host at the fixture's /ping, which was registered there.
            using var rt = StudioRuntimeFactory.CreateStudioRuntime_WithVirtualServer(_fx.Logger, AuthEnvironment.Production, Data("local"));
            // Sign-in is attempted only once the variant's own manager reports connectivity.
            await BackendFixture.WaitUntil(() => rt.ConnectivityManager.hasInternetConnectivity);
            await SignIn(rt);
            var (team, project, sceneId) = await NewScene(rt);
            var scene = await rt.OpenScene(team, project, sceneId);
            var prop = await scene.CreateDefaultAsset(RmpAssetType.Prop);
            Assert.True(rt.UnloadScene(sceneId));
            await rt.OpenScene(team, project, sceneId);

            // The variant keeps its server side in a "VirtualServer" subfolder of its data folder.
            // The test opens that store directly.
            var server = await SQLiteScenePersistence.Create(Path.Combine(Data("local"), "VirtualServer"), team, project, sceneId);
            var synced = await server.LoadSceneData(team, project, sceneId);
            // The prop made in the studio scene must appear in the server store, matched by name
            // and not marked deleted.
            Assert.Contains(synced.sceneAssets, a => a.name == prop.name && !a.is_deleted);
        }

        /// <summary>
        /// Waits for a condition that a background sync (its timers wait 5 s) brings about.
        /// </summary>
        private static Task Synced(Func<bool> condition) => BackendFixture.WaitUntil(condition, 30);

        [Fact]
        public async Task Two_runtimes_of_one_team_sync_projects_scenes_assets_and_edits_through_the_backend()
        {
            // The dashboard is shown once the remote projects are stored; scenes are opened when
            // the sign-in sync has ended, as its progress shows.
            using var first = await Runtime("first");
            // An empty progressors list means the sign-in sync has ended, so scenes can be opened
            // without it running alongside.
            await Synced(() => first.dashboardAPI.progressors.Count == 0);
            var (team, project, sceneId) = await NewScene(first);
            var scene = await first.OpenScene(team, project, sceneId);
            var prop = await scene.CreateDefaultAsset(RmpAssetType.Prop);
            // Polls the backend's "assets" collection until an asset of this scene has arrived
            // from the first runtime.
            await Synced(() => _fx.Server.Col("assets").ToList().Any(a => (string)a["scene_id"] == sceneId.Value));

            using var second = await Runtime("second");
            // The second runtime's dashboard knows the scene right after sign-in, because the
            // first runtime's project reached the backend.
            Assert.True(second.dashboardAPI.TryGetSceneFromId(project, sceneId, out _));
            await Synced(() => second.dashboardAPI.progressors.Count == 0);
            var other = await second.OpenScene(team, project, sceneId);
            // The copy is found by the prop's guid, since both runtimes load the same asset.
            var copy = other.world.GetEntityByID(prop.guid);
            Assert.NotNull(copy);

            // The second edits the asset too before it syncs, so it sends its own change and gets
            // the first's back in the answer.
            int Changes() => _fx.Server.Col("asset_changes").ToList().Count(c => (string)c["scene_id"] == sceneId.Value);
            // The change count for this scene before the move lets the wait below detect the first
            // runtime's new change.
            var before = Changes();
            scene.MoveTransformInWorldSpace(prop, new Vector3(1, 2, 3));
            await Synced(() => Changes() > before);
            // The second runtime rotates its copy before it has synced the move. It sends the
            // rotation and gets the move back in the same exchange.
            other.RotateTransformInWorldSpace(copy, Quaternion.CreateFromYawPitchRoll(1, 0, 0));
            // The wait ends once the first runtime's move to (1,2,3) has been applied to the
            // second runtime's copy.
            await Synced(() => copy.transform.position == new Vector3(1, 2, 3));
        }

        /// <summary>
        /// Each call builds a new entity, so every preset gets its own actor profile data.
        /// </summary>
        private static ActorProfileData Profile() =>
            new ActorProfileData(EntityFactory.CreateEntityWithActorProfile().GetComponent<ActorProfileComponent>());

        [Fact]
        public async Task Presets_are_added_within_the_basic_plans_limits_and_refused_past_them()
        {
            using var rt = await Runtime("presets");
            var presets = rt.PresetsManager;

            // The first actor profile preset is accepted and listed among the actor profile
            // presets.
            var added = await presets.AddPreset(StudioPresetType.ACTOR_PROFILE, "Tall", Profile());
            Assert.Contains(added, presets.GetPresets(StudioPresetType.ACTOR_PROFILE));
            // A second actor profile preset goes past the basic plan's limit and throws
            // EntitlementAccessViolationException.
            await Assert.ThrowsAsync<EntitlementAccessViolationException>(() => presets.AddPreset(StudioPresetType.ACTOR_PROFILE, "Short", Profile()));
            // An export options preset is refused even though it would be the first of its type.
            await Assert.ThrowsAsync<EntitlementAccessViolationException>(() => presets.AddPreset(StudioPresetType.EXPORT_OPTIONS, "Mine", new ExportOptions()));
        }

        [Fact]
        public async Task An_export_is_scheduled_and_one_with_a_format_the_basic_plan_lacks_is_refused()
        {
            using var rt = await Runtime("export");
            var (team, project, sceneId) = await NewScene(rt);
            var scene = await rt.OpenScene(team, project, sceneId);
            var (_, clip) = await TakeOfANewActor(scene);
            // BVH is a format the basic plan does not allow. Framerate and FBX file version are
            // set so that the reset below has values to change.
            var options = new ExportOptions { Format = ExportFormats.BVH, Framerate = 60, FbxFileVersion = FBXFileVersion.FBX201600 };
            // The local function reads the captured options variable on each call. After the
            // by-ref reset, Export builds a task with the plan's allowed options.
            ExportTask Export() => new ExportTask
            {
                Options = options, ExportDirectory = Data("exported"), FileName = "walk", ClipGuidsToExport = new[] { clip.guid }
            };

            // Scheduling with BVH throws before any export runs, and the message names FBX as the
            // only allowed format.
            var refusal = await Assert.ThrowsAsync<EntitlementAccessViolationException>(() =>
                rt.ScheduleExportTask(scene, Export(), new Progress<float>(), new CancellationTokenSource()));
            Assert.StartsWith("Only the <b>FBX</b> file format is available", refusal.Message);

            // The options are reset to what the plan allows, and the export then runs.
            rt.ResetExportOptionsToActiveTeamEntitlementsDefaults(ref options);
            // The three callbacks settle one task: true on completion, false on cancellation, or
            // the thrown exception.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await rt.ScheduleExportTask(scene, Export(), new Progress<float>(), new CancellationTokenSource(),
                onTaskCompleted: () => done.TrySetResult(true), onTaskCancelled: () => done.TrySetResult(false),
                onExceptionThrown: e => done.TrySetException(e));
            // The export must settle within 20 seconds. Awaiting done.Task then rethrows any
            // export exception and requires completion rather than cancellation.
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(20000)));
            Assert.True(await done.Task);
            // At least one file has been written to the export directory.
            Assert.NotEmpty(Directory.GetFiles(Data("exported")));
        }

        /// <summary>
        /// Signs a dummy-login variant in and selects its team, as the host does for those, and
        /// waits until its dashboard has loaded (and, with syncing, the team has synced).
        /// </summary>
        private static async Task<T> SignInDummy<T>(T rt) where T : StudioRuntimeCore
        {
            // Dummy variants also build their own connectivity manager, so sign-in waits until it
            // reports that it is online.
            await BackendFixture.WaitUntil(() => rt.ConnectivityManager.hasInternetConnectivity);
            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            rt.dashboardAPI.onDashboardDataLoaded += (_, _) => loaded.TrySetResult(true);
            Assert.True(await rt.loginAPI.SignIn(BackendFixture.Email, BackendFixture.Password));
            // These variants need an explicit team choice. The first team LoadTeams returns is
            // selected.
            await rt.teamAPI.SelectTeam((await rt.teamAPI.LoadTeams())[0].team_id);
            Assert.Same(loaded.Task, await Task.WhenAny(loaded.Task, Task.Delay(20000)));
            return rt;
        }

        /// <summary>A scene of the dummy team with a prop, stored under the folder by a variant that does not sync.</summary>
        private async Task<(TeamId team, ProjectId project, SceneId scene, string prop)> UnsyncedSceneWithAProp(string folder)
        {
            // The non-syncing runtime is disposed when the helper returns. Its scene and prop stay
            // on disk in the folder for a later runtime to find.
            using var rt = await SignInDummy(StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_fx.Logger, AuthEnvironment.Production, Data(folder), null, null));
            var (team, project, sceneId) = await NewScene(rt);
            var prop = await (await rt.OpenScene(team, project, sceneId)).CreateDefaultAsset(RmpAssetType.Prop);
            Assert.True(rt.UnloadScene(sceneId));
            // The prop's name is returned because the runtime that owns the prop entity is
            // disposed.
            return (team, project, sceneId, prop.name);
        }

        [Fact]
        public async Task The_local_syncing_variant_syncs_a_scene_changed_while_it_was_not_running_into_its_server_folder()
        {
            // The scene is written into "studio" while no syncing runtime is running on that
            // folder.
            var (team, project, sceneId, prop) = await UnsyncedSceneWithAProp("studio");

            // The local syncing variant reads "studio" and syncs into "server". SignInDummy waits
            // for its dashboard, by which time the team's sync has placed the prop.
            using var rt = await SignInDummy(StudioRuntimeFactory.CreateDummyLoginDummyTeamAndLocalSyncing(_fx.Logger, Data("studio"), Data("server"), null, null));
            var server = await SQLiteScenePersistence.Create(Data("server"), team, project, sceneId);
            Assert.Contains((await server.LoadSceneData(team, project, sceneId)).sceneAssets, a => a.name == prop && !a.is_deleted);
        }

        [Fact]
        public async Task A_modified_scene_whose_sync_meets_one_conflict_is_synced_once_more_and_the_sync_ends()
        {
            // Only the team is needed. The scene written in "studio" is the one whose sync runs
            // into the conflict.
            var (team, _, _, _) = await UnsyncedSceneWithAProp("studio");
            // This runtime only supplies the scene manager and the commercial manager to the
            // syncing objects below. Its own data goes to a separate "managers" folder.
            using var rt = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_fx.Logger, AuthEnvironment.Production, Data("managers"), null, null);
            // One texture library over the studio folder is shared by every SceneAPI these helpers
            // build.
            var textures = new LocalTextureLibrary(Data("studio"), _fx.Logger);
            // SceneIn opens a SceneAPI over the SQLite scene store in the given folder. It is used
            // for both the server side and the studio side.
            async Task<SceneAPI> SceneIn(string folder, TeamId t, ProjectId p, SceneId s) =>
                new SceneAPI(_fx.Logger, t, p, s, await SQLiteScenePersistence.Create(Data(folder), t, p, s), textures);
            // DashboardIn builds a dashboard whose per-team persistence is a SQLite store in the
            // given folder.
            IDashboardAPI DashboardIn(string folder) =>
                new DashboardAPI(_fx.Logger, new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>(t => SQLiteDashboardPersistence.Create(Data(folder), t)));

            // The server side's first answer is a concurrency conflict; the next ones succeed.
            var remoteSyncs = 0;
            // The remote scene factory counts its calls. Call 1 makes the count 1 and throws
            // SQLiteOptimisticConcurrencyException, and call 2 makes it 2 and opens the
            // server-side scene.
            var sceneSyncing = new SceneSyncing(_fx.Logger,
                (t, p, s) => Interlocked.Increment(ref remoteSyncs) == 1 ? throw new SQLiteOptimisticConcurrencyException() : SceneIn("server", t, p, s),
                rt.sceneManager, new DelegateScenePersistenceFactory<SQLiteScenePersistence>((t, p, s) => SQLiteScenePersistence.Create(Data("studio"), t, p, s)),
                null, textures, rt.CommercialManager);
            // Dashboard syncing compares the server folder's dashboard with the studio folder's
            // and hands each scene to sceneSyncing.
            var dashboardSyncing = new DashboardSyncing(_fx.Logger, sceneSyncing, () => DashboardIn("server"), () => DashboardIn("studio"),
                (t, p, s) => SceneIn("studio", t, p, s), null, rt.CommercialManager);

            // SyncTeam runs for the team whose studio scene was modified while no sync was
            // running.
            var sync = dashboardSyncing.SyncTeam(team, sceneSyncing, (t, p, s) => SceneIn("studio", t, p, s), null, null);
            // The sync must end within 20 seconds rather than keep retrying.
            Assert.Same(sync, await Task.WhenAny(sync, Task.Delay(20000)));
            // Exactly two remote calls were made: the one that conflicted and one retry that
            // succeeded.
            Assert.Equal(2, Volatile.Read(ref remoteSyncs));
        }
    }
}
