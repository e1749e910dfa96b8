/*
 * Serves team queries from in-memory state instead of storage: asset and avatar loads finish with
 * nothing, the team list is a fixed entry, and the update and preset calls throw
 * NotSupportedException. Two pieces of state link the calls. The user passed to SetLoggedInUser
 * becomes the only member that LoadTeamMembers puts in teamData. The teams that LoadTeams appends
 * to rootData are the ones GetTeamsExtraInfo reports. Call SetLoggedInUser before LoadTeamMembers
 * and LoadTeams before GetTeamsExtraInfo, or those calls return empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using Formatting = Newtonsoft.Json.Formatting;

namespace StudioRuntimes.FileAPI.Team.Persistence
{
    public class DummyTeamPersistence : ITeamPersistence, IDisposable
    {
        public TeamId selectedTeamId { get; private set; }

        /// <summary>
        /// Null until SetLoggedInUser is called; while null, LoadTeamMembers yields an empty list.
        /// </summary>
        private UserId _loggedInUserId;

        public Task<List<RmpAsset>> LoadTeamAssets(TeamId teamId)
        {
            // A fresh empty list on each call, whatever teamId is.
            return Task.FromResult(new List<RmpAsset>());
        }

        public Task LoadTeamMemberAvatars(TeamId teamId)
        {
            return Task.CompletedTask;
        }

        public Task<List<StudioUser>> LoadTeamMembers(TeamId teamId)
        {
            // The signed-in user is the team's only member, as its owner.
            teamData.teamMembers.Clear();
            // teamId is ignored, so every team reports the same single member.
            if (_loggedInUserId != null)
                teamData.teamMembers.Add(new StudioUser(new RmpUser { user_id = _loggedInUserId, role = "OWNER" }));
            // A copy is returned, so callers changing it leave teamData.teamMembers untouched.
            return Task.FromResult(new List<StudioUser>(teamData.teamMembers));
        }

        public Task<List<RmpTeam>> LoadTeams()
        {
            // Appends on each call without clearing, so calling it twice lists the fixed team
            // twice.
            rootData.teams.AddRange(new List<RmpTeam>()
            {
                new RmpTeam() { team_id = TeamId.FromString("de3b1e54-1faf-4f8a-869b-6bf78675c879"), name = "DummyTestTeam1" },
            });
            // Hands out the shared rootData.teams list itself, so changes a caller makes to it
            // show up in later GetTeamsExtraInfo results.
            return Task.FromResult<List<RmpTeam>>(rootData.teams);
        }

        public Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId)
        {
            // Every report uses a newly generated user id and the current Unix time in seconds.
            return Task.FromResult(new RmpTeamUsersLastSeen()
            {
                team_id = teamId,
                user_id = UserId.New(),
                last_seen = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }

        public Task<bool> SelectTeam(TeamId teamId)
        {
            // Records any team id, including null, and always reports success.
            selectedTeamId = teamId;
            return Task.FromResult(true);

        }

        public Task UpdateTeams(List<RmpTeam> rmpTeams)
        {
            // Updates have nothing to write to, so they fail instead of being silently dropped.
            throw new NotSupportedException("UpdateTeams");
        }

        public Task UpdateTeamsExtraInfos(List<TeamExtraInfo> teamExtraInfos)
        {
            throw new NotSupportedException();
        }

        public Task UpdateTeamData(TeamData data)
        {
            throw new NotSupportedException("UpdateTeamData");
        }

        public List<TeamExtraInfo> GetTeamsExtraInfo()
        {
            // Dummy teams are on the default plan.
            return rootData.teams.Select(x => TeamExtraInfo.CreateDefaultInfo(x.team_id)).ToList();
        }

        public TeamExtraInfo FindTeamExtraInfos(TeamId teamId)
        {
            // Answers for any id, even one that LoadTeams never listed.
            return TeamExtraInfo.CreateDefaultInfo(teamId);
        }

        public Task<List<RmpPreset>> LoadPresets(TeamId teamId)
        {
            throw new NotSupportedException();
        }

        public Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            throw new NotSupportedException();
        }

        public Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            throw new NotSupportedException();
        }

        public Task DeleteTeamPreset(TeamId teamId, string presetId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Keeps the user, who becomes the dummy team's member.
        /// </summary>
        public void SetLoggedInUser(UserId loggedInUserId) => _loggedInUserId = loggedInUserId;

        public void Dispose()
        {
        }

        /// <summary>
        /// Rebuilt member list lives here; the setter is private, so only this class replaces it.
        /// </summary>
        public TeamData teamData { get; private set; } = new TeamData();
        public RootData rootData { get; } = new RootData();
    }
}
