using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BeldaRel;
using BeldaRel.Commands;
using BeldaRel.models;
using BeldaRel.ObjectPersistence;
using CommandLine;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using Xunit;

namespace Program.Tests.BeldaRel
{
    [Collection("GarmeDor backend")]
    public class BeldaRelTests : IClassFixture<BeldaRelFixture>
    {
        private readonly BeldaRelFixture _f;

        /// <summary>
        /// xUnit builds a new instance for each test, so the fixture's settings are reloaded before
        /// every test and point the backend and catalogue URLs at this fixture's server.
        /// </summary>
        public BeldaRelTests(BeldaRelFixture fixture) => _f = fixture.UseSettings();

        [Fact]
        public async Task Session_ReachesProjectsScenesAssetsPresetsAndMembers()
        {
            using var session = _f.NewSession();
            var teamId = await _f.SignInAsync(session);

            // The project, scene, asset and preset are each created and then read back through a
            // list call, so each step checks that the backend stored what the create call
            // returned.
            var project = await session.CreateProject(teamId, "Dance");
            Assert.Equal(session.userId, project.created_by);
            project.name = "Dance 2";
            Assert.True(await session.UpdateProject(teamId, project, true));
            Assert.Equal("Dance 2", (await session.ListProjects(teamId)).Single(p => p.project_id == project.project_id).name);
            var scene = await session.CreateScene("Take 1", teamId, project.project_id);
            scene.name = "Take 2";
            Assert.True(await session.UpdateScene(scene, true));
            Assert.Equal("Take 2", Assert.Single(await session.ListProjectScenes(teamId, project.project_id)).name);
            var asset = await session.CreateSceneRmpAsset(teamId, project.project_id, scene.scene_id, RmpAssetType.Take, "root");
            Assert.Equal(asset.asset_id, Assert.Single(await session.ListSceneAssets(project.project_id, scene.scene_id)).asset_id);
            await session.teamApi.CreatePreset(new RmpPresetInput { preset_id = Guid.NewGuid().ToString(), team_id = teamId, name = "Tall", PresetType = RmpPresetType.ACTOR_PROFILE }, true);
            Assert.Equal("Tall", Assert.Single(await session.teamApi.ListPresets(RmpPresetType.ACTOR_PROFILE, teamId)).name);

            // The fixture holds one user, so the signed-in user is the team's only member and is
            // expected to be admin and allowed to add to the team balance.
            var member = Assert.Single(await session.ListTeamMembers(teamId));
            Assert.Equal(session.userId, member.userId);
            Assert.True(member.isAdmin && member.canAddToTeamBalance);
        }

        [Fact]
        public async Task MotionLibrary_SearchesWithAFacetFilter_AndCheckoutStaysUnpaid()
        {
            using var session = _f.NewSession();
            // The library downloader is built on the session before sign-in, in the order the
            // fixture gives for the runtime.
            var manager = new MotionLibraryManager(_f.Logger, session, new LibraryAssetDownloader(session, new TempPersistence(_f.Folder), "/Exports"));
            var teamId = await _f.SignInAsync(session);
            await manager.InitializeAndLoad(teamId, new Progress<float>());

            // Of the eleven fixture assets only the last is in Combat, so the category filter must
            // leave exactly one hit, titled Motion 10.
            var combat = await manager.SearchMotionLibraryAsync(filters: new Dictionary<string, List<string>> { { "categories", new List<string> { "Combat" } } });
            Assert.Equal("Motion 10", Assert.Single(combat.searchResponse.Hits).title);

            // The paid asset is taken from the newest-assets list that InitializeAndLoad filled.
            var paid = manager.motionLibraryNewestAssets.Single(a => a.molibAssetMetaData.asset_id.ToString() == BeldaRelFixture.PaidAssetId);
            // A second session of the team subscribes to its events and hears of the checkout.
            using var teammate = _f.NewSession();
            var listening = new MotionLibraryManager(_f.Logger, teammate, new LibraryAssetDownloader(teammate, new TempPersistence(_f.Folder), "MotionLibrary"));
            await listening.InitializeAndLoad(await _f.SignInAsync(teammate), new Progress<float>());
            // The server's subscription count is read before subscribing, and the wait below needs
            // at least seven more. This makes sure the teammate's subscriptions are live before
            // the checkout it must hear about.
            var subscriptions = _f.Server.SubscriptionCount;
            await teammate.SubscribeAll(teamId).WaitAsync(TimeSpan.FromSeconds(10));
            await Program.Tests.GarmeDor.BackendFixture.WaitUntil(() => _f.Server.SubscriptionCount >= subscriptions + 7);
            // RunContinuationsAsynchronously keeps the awaiting test code off the thread that
            // raises the purchase event.
            var purchased = new TaskCompletionSource<List<MotionLibraryAssetViewData>>(TaskCreationOptions.RunContinuationsAsynchronously);
            listening.onTeamPurchaseCompleted += (_, order) => purchased.TrySetResult(order);
            await manager.AddAssetToCartAsync(paid);
            Assert.True(manager.IsAssetInCart(paid));
            // Checkout turns the cart into one order line for the paid asset and empties the cart,
            // but the order is left unpaid.
            var order = await manager.PurchaseAssetsInCartAsync();
            Assert.Equal(BeldaRelFixture.PaidAssetId, Assert.Single(order.item_lines).id.ToString());
            Assert.True(manager.IsCartEmpty());
            // The order stays unpaid, so the backend refuses the paid asset's file.
            await Assert.ThrowsAnyAsync<Exception>(() => manager.DownloadAssetFbx(paid.molibAssetMetaData.asset_id, _f.Folder, "paid", null));
            // The teammate's manager receives the checkout event carrying the ordered asset, yet
            // neither manager counts the asset as purchased.
            Assert.Equal(BeldaRelFixture.PaidAssetId, Assert.Single(await purchased.Task.WaitAsync(TimeSpan.FromSeconds(10))).molibAssetMetaData.asset_id.ToString());
            Assert.False(manager.IsAssetPurchased(paid));
            Assert.False(listening.IsAssetPurchased(paid));
        }

        [Fact]
        public async Task Downloads_AFreeLibraryAsset_AndASceneThumbnail()
        {
            using var session = _f.NewSession();
            // A fresh folder for this test keeps its export apart from other tests' files.
            var temp = new TempPersistence(Path.Combine(_f.Folder, Guid.NewGuid().ToString()));
            var libraryDownloader = new LibraryAssetDownloader(session, temp, "MotionLibrary");
            var manager = new MotionLibraryManager(_f.Logger, session, libraryDownloader);
            var sceneDownloader = new SceneAssetDownloader(_f.Logger, session);
            var teamId = await _f.SignInAsync(session);
            await manager.InitializeAndLoad(teamId, new Progress<float>());
            var free = manager.motionLibraryNewestAssets.Single(a => a.molibAssetMetaData.asset_id.ToString() == BeldaRelFixture.FreeAssetId);

            Assert.True(await libraryDownloader.DownloadMotionLibraryFreeAnimationAndExportAsync(new List<MotionLibraryAssetViewData> { free }));
            // The free asset is exported into the MotionLibrary subfolder given to the downloader,
            // named from its title plus .fbx. The file must hold exactly the bytes the fixture put
            // on the file host.
            Assert.Equal(BeldaRelFixture.FreeAssetFile, File.ReadAllBytes(Path.Combine(temp.GetTempPersistencePath(), "MotionLibrary", "Motion 0.fbx")));

            var project = await session.CreateProject(teamId, "Thumbs");
            var scene = await session.CreateScene("Lit", teamId, project.project_id);
            // The bytes begin with a JPEG start-of-image marker, and the upload and fetch round
            // trip is compared byte for byte.
            var jpg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 7 };
            await sceneDownloader.UploadSceneThumbnailAsync(scene.scene_id, project.project_id, teamId, jpg);
            Assert.Equal(jpg, await sceneDownloader.GetThumbnailForScene(scene));
        }

        [Fact]
        public async Task TeamSessionCacheDebugCommand_ReportsTheCacheCounts()
        {
            ICommandLine command = new TeamSessionCacheDebugCommandLine();
            // ThumbnailCache is a shared singleton, so its count is read before one new key is
            // added, and the report must show exactly one more.
            var thumbnails = ThumbnailCache.Instance.Count;
            await ThumbnailCache.Instance.GetOrAdd(Guid.NewGuid().ToString(), () => Task.FromResult(new byte[1]));
            var reports = new List<string>();
            await command.Execute("team-session-cache-debug", new SyncProgress(reports));
            // The command reports a single line: the first count comes from SingleShotCache and
            // the second from ThumbnailCache.
            Assert.Equal($"SSC:{SingleShotCache.Instance.Count} - TC:{thumbnails + 1}", Assert.Single(reports));
        }

        /// <summary>
        /// Records each message directly into the list. Progress&lt;T&gt; would post reports to the
        /// synchronization context, so the single assertion could run before they arrive.
        /// </summary>
        private class SyncProgress : IProgress<CommandProgressInfo>
        {
            private readonly List<string> _reports;
            public SyncProgress(List<string> reports) => _reports = reports;
            public void Report(CommandProgressInfo value) => _reports.Add(value.Message);
        }
    }
}
