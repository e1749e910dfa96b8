/*
 * Declares the team-level API that the runtime exposes: team lists and per-team extra info,
 * selecting a team, team presets and member lookups, plus events for team changes and sync
 * requests. Through IProgressionAPI its running tasks are listed for progress display. The preset
 * calls take a raiseSync flag that the matching ITeamPersistence calls lack.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.Syncing;

namespace StudioRuntimes.FileAPI.Team
{
    public interface ITeamAPI : IProgressionAPI, IDisposable
    {
        event EventHandler<TeamChangedEventArgs> onTeamChanged;
        event EventHandler<RaiseSyncEventArgs> onSyncRequested;

        TeamData teamData { get; }
        RootData rootData { get; }
        TeamId selectedTeamId { get; }

        List<TeamExtraInfo> GetTeamsExtraInfo();
        TeamExtraInfo GetTeamExtraInfo(TeamId teamId);
        RmpTeam GetTeam(TeamId teamId);
        /// <summary>
        /// SelectTeam returns a bool, while SelectTeamForSync returns a plain Task.
        /// </summary>
        Task<bool> SelectTeam(TeamId teamId);
        Task SelectTeamForSync(TeamId teamId);
        TimeSpan GetOfflineDuration();
        Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset, bool raiseSync);
        Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset, bool raiseSync);
        Task DeleteTeamPreset(TeamId teamId, string presetId, bool raiseSync);
        /// <summary>
        /// Takes teams and their extra info together, where ITeamPersistence splits them into
        /// UpdateTeams and UpdateTeamsExtraInfos.
        /// </summary>
        Task UpdateTeams(List<RmpTeam> rmpTeams, List<TeamExtraInfo> teamExtraInfos);
        Task UpdateTeamData(TeamData data);
        Task<List<RmpTeam>> LoadTeams();
        Task<List<RmpPreset>> LoadPresets(TeamId teamId);
        StudioUser GetTeamUserById(UserId userId);
        string GetTeamUsernameById(UserId userId);
        void SetLoggedInUser(UserId userId);
    }
}
