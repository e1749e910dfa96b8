using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DeviceLibrary.USB;
using DeviceLibrary.WiFi;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Pipeline;
using GarmeDor.models.auth;
using Jalvorix.Configuration;
using Newtonsoft.Json.Linq;
using Program.Tests.GarmeDor;
using StudioRuntimes;
using StudioRuntimes.Exceptions;
using Xunit;

namespace Program.Tests.StudioRuntimes
{
    /// <summary>
    /// The runtime as the host drives it, against the backend stand-in (its ping path answers the
    /// connectivity check).
    /// </summary>
    [Collection("GarmeDor backend")]
    public class StudioRuntimeTests
    {
        private readonly BackendFixture _backend;

        public StudioRuntimeTests(BackendFixture backend)
        {
            _backend = backend;
            var settings = Path.Combine(NewFolder(), "settings.json");
            // Puts an empty body at /ping, the path named as the connectivity host below. Wait
            // blocks because a constructor cannot await.
            new HttpClient().PutAsync(backend.Server.BaseUrl + "/ping", new ByteArrayContent(new byte[0])).Wait();
            File.WriteAllText(settings, new JObject
            {
                ["Urls"] = new JObject { ["LocalBackend"] = backend.Server.BaseUrl },
                ["Core:InternetConnectivityManager:Host"] = backend.Server.BaseUrl + "/ping"
            }.ToString());
            // SettingsManager is global, so the last constructed test instance's file is the one
            // in effect.
            SettingsManager.Load(settings);
        }

        private static string NewFolder() => Directory.CreateTempSubdirectory("studio-runtime-").FullName;

        /// <summary>
        /// The optional folder lets a test keep the runtime's path, which CopyScene needs.
        /// </summary>
        private StudioRuntime NewRuntime(string folder = null) => StudioRuntimeFactory.CreateStudioRuntime(_backend.Logger, AuthEnvironment.Production,
            folder ?? NewFolder(), new WiFiManager(0), new USBManager(NewFolder(), NewFolder()));

        /// <summary>
        /// Generic so callers get back the concrete runtime type they passed in.
        /// </summary>
        private static async Task<T> SignedIn<T>(T rt) where T : StudioRuntimeCore
        {
            // Sign-in is attempted only after the connectivity manager reports online.
            await BackendFixture.WaitUntil(() => rt.ConnectivityManager.hasInternetConnectivity);
            bool loaded = false;
            // The handler is attached before SignIn so a dashboard load triggered by sign-in is
            // not missed.
            rt.dashboardAPI.onDashboardDataLoaded += (_, _) => loaded = true;
            Assert.True(await rt.loginAPI.SignIn(BackendFixture.Email, BackendFixture.Password));
            // The core variants load no user data on sign-in: the host loads the teams and selects one.
            if (!rt.autoLoadUserDataOnLogin)
            {
                if (rt.teamSyncing != null)
                    await rt.teamSyncing.SyncTeams();
                // Selects the first team the backend lists.
                await rt.teamAPI.SelectTeam((await rt.teamAPI.LoadTeams())[0].team_id);
            }
            await BackendFixture.WaitUntil(() => loaded);
            return rt;
        }

        private static async Task<StudioScene> OpenNewScene(StudioRuntime rt)
        {
            var teamId = rt.teamAPI.selectedTeamId;
            var project = await rt.dashboardAPI.CreateProject(teamId, "Stage");
            var scene = await rt.dashboardAPI.CreateScene(teamId, project.project_id, "Live");
            // Creates a project and a scene in the selected team, then opens that scene.
            return await rt.OpenScene(teamId, project.project_id, scene.scene_id);
        }

        [Fact]
        public async Task EachFactoryVariantStartsAndStops()
        {
            var log = _backend.Logger;
            var env = AuthEnvironment.Production;
            // Factories rather than instances, so each runtime is created only when its turn
            // comes, after the previous one is disposed.
            Func<StudioRuntimeCore>[] variants =
            {
                () => NewRuntime(),
                () => StudioRuntimeFactory.CreateStudioRuntime_BackendNoSync(log, env, NewFolder()),
                () => StudioRuntimeFactory.CreateStudioRuntime_WithVirtualServer(log, env, NewFolder()),
                () => StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(log, env, NewFolder(), null, null),
                () => StudioRuntimeFactory.CreateRuntimeCoreWithSync(log, env, NewFolder(), NewFolder(), null, null),
                () => StudioRuntimeFactory.CreateDummyLoginDummyTeamAndLocalSyncing(log, NewFolder(), NewFolder(), null, null),
            };
            // Each one signs in (the dummy variants' login lets anyone in), loads its dashboard,
            // and is disposed before the next starts.
            foreach (var variant in variants)
            {
                var runtime = await SignedIn(variant());
                Assert.True(runtime.loginAPI.isSignedIn);
                Assert.NotNull(runtime.teamAPI.selectedTeamId);
                runtime.Dispose();
            }
        }

        [Fact]
        public async Task SignInSelectsTeamAndSignOutEndsSession()
        {
            using var rt = await SignedIn(NewRuntime());
            Assert.True(rt.loginAPI.isSignedIn);
            Assert.NotNull(rt.teamAPI.selectedTeamId);
            rt.loginAPI.SignOut();
            Assert.False(rt.loginAPI.isSignedIn);
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            using var rt = NewRuntime();
            await BackendFixture.WaitUntil(() => rt.ConnectivityManager.hasInternetConnectivity);
            Assert.False(await rt.loginAPI.SignIn(BackendFixture.Email, "wrong-password"));
            Assert.False(rt.loginAPI.isSignedIn);
        }

        [Fact]
        public async Task ProjectsAndScenesAreCreatedRenamedCopiedAndDeleted()
        {
            var folder = NewFolder();
            // A random id keeps the sample distinct from ones other tests add to the shared
            // backend.
            var sampleId = Guid.NewGuid().ToString();
            _backend.Server.Col("sample_scenes").Add(new JObject { ["scene_id"] = sampleId, ["name"] = "Sample dance" });
            using var rt = await SignedIn(NewRuntime(folder));
            var teamId = rt.teamAPI.selectedTeamId;
            var project = await rt.dashboardAPI.CreateProject(teamId, "Shoot");
            var scene = await rt.dashboardAPI.CreateScene(teamId, project.project_id, "Take one");
            await rt.dashboardAPI.RenameProject(project, "Reshoot");
            await rt.dashboardAPI.RenameScene(scene, "Take two");
            Assert.Equal("Reshoot", rt.dashboardAPI.GetProjectNameFromId(project.project_id));
            Assert.Equal("Take two", rt.dashboardAPI.GetSceneNameFromId(project.project_id, scene.scene_id));

            var copy = await rt.dashboardAPI.CopyScene(folder, scene, "Take copy", teamId, project.project_id, null);
            // The copy sits beside the original, giving two scenes.
            Assert.Equal(2, rt.dashboardAPI.GetProjectScenes(project.project_id).Count);
            // The sample list may arrive after the dashboard is first shown.
            await BackendFixture.WaitUntil(() => rt.dashboardAPI.dashboardData.sampleScenes.Any(s => s.scene_id.Value == sampleId));
            var sample = await rt.CopySampleScene(rt.dashboardAPI.dashboardData.sampleScenes.Single(s => s.scene_id.Value == sampleId), teamId);
            Assert.Equal("Sample dance", rt.dashboardAPI.GetSceneNameFromId(sample.project_id, sample.scene_id));
            // A second copy of the same sample reuses the one sample project. The next lines check
            // for a single sample project holding two scenes.
            await rt.CopySampleScene(rt.dashboardAPI.dashboardData.sampleScenes.Single(s => s.scene_id.Value == sampleId), teamId);
            Assert.Single(rt.dashboardAPI.dashboardData.projects, p => p.IsSampleProject());
            Assert.Equal(2, rt.dashboardAPI.GetProjectScenes(sample.project_id).Count);

            Assert.True(await rt.dashboardAPI.DeleteScene(teamId, project.project_id, scene.scene_id, true));
            // After the original is deleted, only the copy remains in the project.
            Assert.Equal(copy.scene_id, Assert.Single(rt.dashboardAPI.GetProjectScenes(project.project_id)).scene_id);
            await rt.dashboardAPI.DeleteProject(teamId, project.project_id, true);
            Assert.False(rt.dashboardAPI.TryGetProjectFromId(project.project_id, out _));
        }

        [Fact]
        public async Task FaceCapturePairingIsRefusedOnTheBasicPlan()
        {
            using var rt = await SignedIn(NewRuntime());
            var scene = await OpenNewScene(rt);
            var newton = EntityFactory.CreateEntityWithActorProfile().GetComponent<NewtonComponent>();
            var face = EntityFactory.CreateAnimatableEntityWithTransform("Face").AddComponent<FaceCaptureComponent>();
            // Pairing a face capture input with the actor is expected to throw an entitlement
            // exception for the signed-in team.
            Assert.Throws<EntitlementAccessViolationException>(() => rt.InputPairingManager.PairLiveInputWithActor(scene, newton, face, false));
        }
    }
}
