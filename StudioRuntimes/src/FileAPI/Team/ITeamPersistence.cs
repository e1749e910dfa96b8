/*
 * Declares the storage side of teams: loading teams, members, member avatars, team assets and
 * presets, saving teams, their extra info and team data, and reporting last-seen times. Its
 * selectedTeamId, teamData and rootData carry the same names and types as on ITeamAPI.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Team
{
    public interface ITeamPersistence : IDisposable
    {
        TeamId selectedTeamId { get; }
        TeamData teamData { get; }
        RootData rootData { get; }

        Task<List<RmpTeam>> LoadTeams();
        Task<bool> SelectTeam(TeamId teamId);
        Task<List<StudioUser>> LoadTeamMembers(TeamId teamId);
        /// <summary>
        /// Returns a plain Task with no avatar data, unlike LoadTeamMembers, which returns the
        /// members.
        /// </summary>
        Task LoadTeamMemberAvatars(TeamId teamId);
        Task<List<RmpAsset>> LoadTeamAssets(TeamId teamId);
        Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId);
        Task UpdateTeams(List<RmpTeam> rmpTeams);
        Task UpdateTeamsExtraInfos(List<TeamExtraInfo> teamExtraInfos);
        Task UpdateTeamData(TeamData data);
        List<TeamExtraInfo> GetTeamsExtraInfo();
        /// <summary>
        /// Synchronous lookup like GetTeamsExtraInfo; ITeamAPI names its counterpart
        /// GetTeamExtraInfo.
        /// </summary>
        TeamExtraInfo FindTeamExtraInfos(TeamId teamId);
        Task<List<RmpPreset>> LoadPresets(TeamId teamId);
        Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset);
        Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset);
        Task DeleteTeamPreset(TeamId teamId, string presetId);
        void SetLoggedInUser(UserId loggedInUserId);
    }
}
