using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Helper;
using GarmeDor;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using GarmeDor.models.ValueObjects;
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
            Assert.False(TeamId.FromString("t-1").Equals(UserId.FromString("t-1")));
            Assert.Throws<ArgumentNullException>(() => SceneId.FromString(" "));
            Assert.Equal(FolderId.FromGuid(Guid.Empty), FolderId.EmptyFolderId);

            var json = JsonConvert.SerializeObject(new RmpTeamUsersLastSeenInput { team_id = TeamId.FromString("t-1"), user_id = null });
            Assert.Equal("{\"team_id\":\"t-1\",\"user_id\":null,\"event_properties\":null}", json);
            Assert.Equal(TeamId.FromString("t-1"), JsonConvert.DeserializeObject<RmpTeamUsersLastSeenInput>(json).team_id);
            var keyed = JsonConvert.DeserializeObject<Dictionary<ProjectId, int>>("{\"p-9\":3}");
            Assert.Equal(3, keyed[ProjectId.FromString("p-9")]);
        }

        [Fact]
        public async Task GraphQLErrors_BecomeApiExceptionResults_OrNullWithoutThrowOnError()
        {
            var session = await _f.SignInAsync();
            var teamId = (await _f.Client(new RmpApi(_f.Logger, AuthEnvironment.Production), session).ListMyTeamsWithLicenses())[0].team_id;
            var api = _f.Client(new TeamApi(_f.Logger, AuthEnvironment.Production), session);
            var missing = new RmpProjectInput { team_id = teamId, project_id = ProjectId.New(), name = "x" };

            var notFound = await Assert.ThrowsAsync<ApiException>(() => api.UpdateProject(missing, true));
            Assert.Equal(ApiException.ApiResult.PROJECT_NOT_FOUND, notFound.Result);
            Assert.Equal(404, notFound.StatusCode);
            Assert.Null(await api.UpdateProject(missing));

            var anonymous = new TeamApi(_f.Logger, AuthEnvironment.Production);
            var denied = await Assert.ThrowsAsync<ApiException>(() => anonymous.ListProjects(teamId, true));
            Assert.Equal(ApiException.ApiResult.NOT_AUTHORIZED, denied.Result);
            Assert.Equal(403, denied.StatusCode);
        }

        [Fact]
        public async Task SharedPolicy_CollapsesConcurrentQueries_AndServesRepeatsFromCache()
        {
            FeatureFlags.EntitiesResilience.UseAppsyncLevelPolicies = true;
            try
            {
                var api = new RmpPublicApi(_f.Logger, AuthEnvironment.Production);
                var before = _f.Server.GraphQLRequestCount;
                var both = await Task.WhenAll(api.ListMaintenances(true), api.ListMaintenances(true));
                var again = await api.ListMaintenances(true);
                Assert.Equal(1, _f.Server.GraphQLRequestCount - before);
                Assert.Empty(again);
            }
            finally
            {
                FeatureFlags.EntitiesResilience.UseAppsyncLevelPolicies = false;
            }
        }
    }
}
