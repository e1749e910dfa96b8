/*
 * Runs authentication, asset transfer and live project events against the backend that the shared
 * fixture starts. Each test signs in, puts the access token on its API clients through the
 * fixture, and takes the first team from ListMyTeamsWithLicenses where it needs one. The true
 * argument on API calls is the flag GarmeDorRulesTests shows turning an UpdateProject error into
 * an ApiException.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using GarmeDor.models.ValueObjects;
using GarmeDorUtil;
using Xunit;

namespace Program.Tests.GarmeDor
{
    [Collection("GarmeDor backend")]
    public class BackendApiTests
    {
        private readonly BackendFixture _f;

        /// <summary>
        /// Reloads the fixture's settings, because another test in the collection may have loaded
        /// different ones and the API URLs depend on them.
        /// </summary>
        public BackendApiTests(BackendFixture fixture) => _f = fixture.UseSettings();

        [Fact]
        public async Task SignIn_Refresh_SignOut_RevokesTheRefreshToken()
        {
            var auth = new Authentication(_f.Logger, AuthEnvironment.Production);
            Assert.Equal(CognitoResult.Success, await auth.SignIn(BackendFixture.Email, BackendFixture.Password, CancellationToken.None));
            var first = auth.Session;
            Assert.Equal(BackendFixture.UserId, first.userId.Value);

            // A refresh must issue a new access token while keeping the same user's email.
            Assert.Equal(CognitoResult.Success, await auth.SignInRefreshToken(first.userId, first.refreshToken, CancellationToken.None));
            Assert.NotEqual(first.accessToken, auth.Session.accessToken);
            Assert.Equal(BackendFixture.Email, auth.Session.email);

            auth.SignOut();
            // After sign-out the session holds no access token.
            Assert.Null(auth.Session.accessToken);
            var later = new Authentication(_f.Logger, AuthEnvironment.Production);
            // A fresh client keeps trying the old refresh token until it is refused, because the
            // revocation may not take effect at once; WaitUntil fails the test after 5 seconds.
            await BackendFixture.WaitUntil(() => later.SignInRefreshToken(first.userId, first.refreshToken, CancellationToken.None).Result == CognitoResult.NotAuthorized);
        }

        [Fact]
        public async Task AssetUrls_UploadAndDownloadTheSameBytes_SingleAndMultipart()
        {
            var session = await _f.SignInAsync();
            var teamId = (await _f.Client(new RmpApi(_f.Logger, AuthEnvironment.Production), session).ListMyTeamsWithLicenses())[0].team_id;
            var api = _f.Client(new TeamApi(_f.Logger, AuthEnvironment.Production), session);
            var project = await api.CreateProject(new RmpCreateProject { team_id = teamId, name = "Assets" }, true);
            var scene = await api.CreateScene(new RmpCreateScene { team_id = teamId, project_id = project.project_id, name = "Scene" }, true);
            // 1000 bytes counting 0 to 255 and wrapping around, so a shifted or truncated transfer
            // shows up in the comparison.
            var bytes = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();

            var input = new RmpAssetUrlInput { team_id = teamId, project_id = project.project_id, scene_id = scene.scene_id, asset_id = AssetId.New(), upload = true };
            await FileTransfer.UploadAsync(await api.GetAssetUrl(input, true), bytes);
            // The same input with upload off asks for a download URL of the asset just written.
            input.upload = false;
            Assert.Equal(bytes, await FileTransfer.DownloadToBuffer(await api.GetAssetUrl(input, true), session.accessToken));

            // Multipart upload: V2 returns a temp upload split into 3 parts, and the asset is
            // created afterwards from the temp id and the part ETags, each numbered by its 0-based
            // position.
            var temp = await api.GetAssetUrlV2(new RmpAssetUrlInput { team_id = teamId, project_id = project.project_id, scene_id = scene.scene_id, upload = true, multipart = new RmpMultipartUrlInput { part_count = 3 } });
            var state = new UploadState(temp);
            await FileTransfer.UploadAsync(state, bytes);
            Assert.Equal(UploadStatus.Completed, state.status);
            var asset = await api.CreateAssetV2(new RmpCreateAsset(RmpAssetType.Take)
            {
                team_id = teamId, project_id = project.project_id, scene_id = scene.scene_id, asset_id = AssetId.New(), name = "clip", temp_id = temp.temp_id,
                multipart_parts = state.completedPartETags.Select((eTag, i) => new RmpMultipartPartInput(eTag, i)).ToArray()
            });
            Assert.Equal(RmpAssetType.Take, asset.AssetType);
            var download = await api.GetAssetUrl(new RmpAssetUrlInput { team_id = teamId, project_id = project.project_id, scene_id = scene.scene_id, asset_id = asset.asset_id }, true);
            Assert.Equal(bytes, await FileTransfer.DownloadToBuffer(download, session.accessToken));
        }

        [Fact]
        public async Task SubscribeToProjectEvents_ReceivesAProjectCreatedByAnotherClient()
        {
            var session = await _f.SignInAsync();
            var teamId = (await _f.Client(new RmpApi(_f.Logger, AuthEnvironment.Production), session).ListMyTeamsWithLicenses())[0].team_id;
            using var listener = _f.Client(new TeamApi(_f.Logger, AuthEnvironment.Production), session);
            var received = new TaskCompletionSource<RmpProject>();
            // The count is read before subscribing so the wait below can tell when this
            // subscription has reached the server; a project created before that would produce no
            // event.
            var before = _f.Server.SubscriptionCount;
            // TrySetResult ignores any events after the first.
            _ = listener.SubscribeToProjectEvents(teamId, p => received.TrySetResult(p));
            await BackendFixture.WaitUntil(() => _f.Server.SubscriptionCount > before);

            // A second client creates the project, so the event has to come through the server
            // rather than from the listener's own call.
            var created = await _f.Client(new TeamApi(_f.Logger, AuthEnvironment.Production), session).CreateProject(new RmpCreateProject { team_id = teamId, name = "Live" }, true);

            // Fails with a timeout if no event arrives within 10 seconds.
            var got = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(created.project_id, got.project_id);
            Assert.Equal(RmpOperation.Create, got.operation.ToOperation());
            listener.UnsubscribeToProjectEvents(teamId);
        }
    }
}
