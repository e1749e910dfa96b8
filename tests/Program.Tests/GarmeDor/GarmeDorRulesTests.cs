/*
 * Checks GarmeDor model rules. Id value objects compare by value and travel as bare JSON strings.
 * GraphQL errors surface as ApiException or as null, depending on the throw flag. JalvorixUrls
 * builds service URLs from per-environment tables, with the LocalBackend setting supplying the
 * host. The class runs in the backend collection, so it shares the fixture's server and settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using GarmeDor.models.ValueObjects;
using Jalvorix.Configuration;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.GarmeDor
{
    [Collection("GarmeDor backend")]
    public class GarmeDorRulesTests
    {
        private readonly BackendFixture _f;

        public GarmeDorRulesTests(BackendFixture fixture) => _f = fixture.UseSettings();

        [Fact]
        public void ValueObjects_CompareByValue_AndTravelAsPlainStringsInJson()
        {
            Assert.Equal(TeamId.FromString("t-1"), TeamId.FromString("t-1"));
            Assert.True(TeamId.FromString("t-1") != TeamId.FromString("t-2"));
            // Equal strings held in different id types are not equal.
            Assert.False(TeamId.FromString("t-1").Equals(UserId.FromString("t-1")));
            // A whitespace-only id is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => SceneId.FromString(" "));
            Assert.Equal(FolderId.FromGuid(Guid.Empty), FolderId.EmptyFolderId);

            var json = JsonConvert.SerializeObject(new RmpTeamUsersLastSeenInput { team_id = TeamId.FromString("t-1"), user_id = null });
            // The id serializes as a plain string and a null id as null, and the unset
            // event_properties is written as well.
            Assert.Equal("{\"team_id\":\"t-1\",\"user_id\":null,\"event_properties\":null}", json);
            Assert.Equal(TeamId.FromString("t-1"), JsonConvert.DeserializeObject<RmpTeamUsersLastSeenInput>(json).team_id);
            // Id types also work as dictionary keys, read from the JSON property name.
            var keyed = JsonConvert.DeserializeObject<Dictionary<ProjectId, int>>("{\"p-9\":3}");
            Assert.Equal(3, keyed[ProjectId.FromString("p-9")]);
        }

        [Fact]
        public async Task GraphQLErrors_BecomeApiExceptionResults_OrNullWithoutThrowOnError()
        {
            var session = await _f.SignInAsync();
            var teamId = (await _f.Client(new RmpApi(_f.Logger, AuthEnvironment.Production), session).ListMyTeamsWithLicenses())[0].team_id;
            var api = _f.Client(new TeamApi(_f.Logger, AuthEnvironment.Production), session);
            // ProjectId.New gives an id that no project on the server has, so the update must fail
            // as not found.
            var missing = new RmpProjectInput { team_id = teamId, project_id = ProjectId.New(), name = "x" };

            var notFound = await Assert.ThrowsAsync<ApiException>(() => api.UpdateProject(missing, true));
            Assert.Equal(ApiException.ApiResult.PROJECT_NOT_FOUND, notFound.Result);
            Assert.Equal(404, notFound.StatusCode);
            // Without the flag, the same failure returns null instead of throwing.
            Assert.Null(await api.UpdateProject(missing));

            // No access-token header is set on this client, so the server refuses it as not
            // authorized with 403.
            var anonymous = new TeamApi(_f.Logger, AuthEnvironment.Production);
            var denied = await Assert.ThrowsAsync<ApiException>(() => anonymous.ListProjects(teamId, true));
            Assert.Equal(ApiException.ApiResult.NOT_AUTHORIZED, denied.Result);
            Assert.Equal(403, denied.StatusCode);
        }

        [Fact]
        public void JalvorixUrls_BuildEachServiceFromTheEnvironmentsTables_AndTheLocalBackendSettingTakesItsHost()
        {
            // With the fixture's settings loaded, each service URL is the server's base URL plus
            // the service path, whatever the environment.
            var local = _f.Server.BaseUrl;
            Assert.Equal(local + "/rmp-team-gql/graphql", JalvorixUrls.GetTeamApiUrl(AuthEnvironment.Staging));
            Assert.Equal(local + "/cdn-studio/release/Jalvorix Studio/Mac/version_manifest.json", JalvorixUrls.GetStudioVersionUrl(AuthEnvironment.Production, RmpUserPlatform.MacOS));
            Assert.Equal(local + "/stage-id/en/teams/2/team-settings", new JalvorixUrls(AuthEnvironment.Staging).GetTeamUrl(2));
            // Only the four environments of the tables are known.
            Assert.Throws<KeyNotFoundException>(() => JalvorixUrls.GetRmpApiUrl(AuthEnvironment.Test));
            Assert.Throws<NotImplementedException>(() => JalvorixUrls.GetRmpApiRealTimeId(AuthEnvironment.Live));

            SettingsManager.Load(null); // no settings file: every key has its default
            try
            {
                // With defaults, the host comes from the per-environment table instead.
                Assert.Equal("https://rmp-gql.jalvorix-staging.example/graphql", JalvorixUrls.GetRmpApiUrl(AuthEnvironment.Staging));
                // The motion-library CDNs have their own domains, but DevRelease shares the main one.
                Assert.Equal("https://cdn-entities-preview.motionlibrary.example", JalvorixUrls.GetMotionLibraryPreviewCdnUrl(AuthEnvironment.Production));
                Assert.Equal("https://cdn-entities-preview.jalvorix-devrelease.example", JalvorixUrls.GetMotionLibraryPreviewCdnUrl(AuthEnvironment.DevRelease));
            }
            finally
            {
                // Restores the fixture's settings even when an assert fails, so later tests in the
                // collection still reach the local server.
                _f.UseSettings();
            }
        }
    }
}
