/*
 * Wraps a team persistence store with progress tasks, logging and events. SelectTeam records the
 * id, has the store switch team and loads members. It then starts avatar loading and the last-seen
 * report without waiting and raises onTeamChanged. SelectTeamForSync does the same loading without
 * progress or event, and also loads presets. Preset changes go to the store and, when asked, raise
 * onSyncRequested for the team, while the offline duration comes from the selected team's extra
 * info, falling back to one day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions;
using Entities.Helper;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.Exceptions;
using StudioRuntimes.Syncing;
using Serilog;

namespace StudioRuntimes.FileAPI.Team
{
    public class TeamAPI : ProgressionAPI, ITeamAPI
    {
        private readonly ILogger _logger;

        private readonly ITeamPersistence _teamPersistence;

        public TeamData teamData => _teamPersistence.teamData;

        public RootData rootData => _teamPersistence.rootData;

        public event EventHandler<TeamChangedEventArgs> onTeamChanged;
        public event EventHandler<RaiseSyncEventArgs> onSyncRequested;

        /// <summary>
        /// Kept apart from the store's own selection and set before the store call, so it already
        /// holds the new id even if that call throws.
        /// </summary>
        public TeamId selectedTeamId { get; private set; }

        // Fallback to one day of offline duration if the information is missing
        private readonly TimeSpan _fallbackOfflineTimeSpan = TimeSpan.FromDays(1);

        public TeamAPI(ILogger logger, ITeamPersistence teamPersistence)
        {
            _logger = logger.ForContext<TeamAPI>();
            _teamPersistence = teamPersistence;
        }

        // IDisposable
        public virtual void Dispose() { }

        public List<TeamExtraInfo> GetTeamsExtraInfo() => _teamPersistence.GetTeamsExtraInfo();

        /// <summary>
        /// First throws InvalidOperationException when no extra info matches the team.
        /// </summary>
        public TeamExtraInfo GetTeamExtraInfo(TeamId teamId) => GetTeamsExtraInfo().First(x => x.TeamId == teamId);

        /// <summary>
        /// Returns null when the team is not in the loaded list.
        /// </summary>
        public RmpTeam GetTeam(TeamId teamId) => rootData.teams.Find(x => x.team_id == teamId);

        public virtual async Task<bool> SelectTeam(TeamId teamId)
        {
            if (teamId == null)
                throw new ArgumentNullException(nameof(teamId));

            StudioRuntimeTask selectTeamProgressor = CreateAutoProgressingTask(
                "Loading selected team", StudioRuntimeTaskId.SelectingTeam, 0f);

            // Progress is reported at 0.1, 0.3, 0.5, 0.7 and 0.9 after each stage, then the task
            // is finalized.
            selectTeamProgressor.Report(0.1f);

            _logger.Information($"[{_teamPersistence.GetType().Name}]: Selecting as active team: {teamId}");

            selectedTeamId = teamId;

            await _teamPersistence.SelectTeam(selectedTeamId);
            selectTeamProgressor.Report(0.3f);



            // The returned list is discarded; members are read later through teamData.
            await _teamPersistence.LoadTeamMembers(teamId);
            selectTeamProgressor.Report(0.5f);



            // Not awaited, so selection carries on without waiting for avatars.
            TaskHelper.FireAndForgetExecute(
                _teamPersistence.LoadTeamMemberAvatars(teamId));
            selectTeamProgressor.Report(0.7f);



            TaskHelper.FireAndForgetExecute(_teamPersistence.ReportLastSeen(teamId));
            selectTeamProgressor.Report(0.9f);



            // Null when the team is not in rootData.teams; the event is raised with it anyway.
            var selectedTeam = GetTeam(teamId);
            onTeamChanged?.Invoke(this, new TeamChangedEventArgs(selectedTeam));

            FinalizeProgressionTask(selectTeamProgressor);


            return true;
        }

        public async Task SelectTeamForSync(TeamId teamId)
        {
            selectedTeamId = teamId;

            await _teamPersistence.SelectTeam(selectedTeamId);

            // Both loads start together after the team switch and are awaited as a pair.
            Task loadTeamMembersTask = _teamPersistence.LoadTeamMembers(teamId);
            Task loadTeamPresetsTask = _teamPersistence.LoadPresets(teamId);

            await Task.WhenAll(loadTeamMembersTask, loadTeamPresetsTask);
            TaskHelper.FireAndForgetExecute(
                _teamPersistence.LoadTeamMemberAvatars(teamId));

            TaskHelper.FireAndForgetExecute(_teamPersistence.ReportLastSeen(teamId));
        }

        public TimeSpan GetOfflineDuration()
        {
            // Example: a selected team whose extra info holds seven days gives seven days; no
            // selection or no entry gives one day.
            return selectedTeamId != null
                && _teamPersistence
                    .rootData
                    .teamExtraInfos.TryGetValue(selectedTeamId, out var teamInfo)
                ? teamInfo.OfflineDuration
                : _fallbackOfflineTimeSpan;
        }

        public async Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset, bool raiseSync)
        {
            // If the store call throws, no sync event is raised.
            RmpPreset result = await _teamPersistence.CreateTeamPreset(
                teamId,
                rmpPreset);

            if (raiseSync)
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId));

            return result;
        }

        public async Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset, bool raiseSync)
        {
            await _teamPersistence.UpdateTeamPreset(
                teamId,
                rmpPreset);

            if (raiseSync)
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId));
        }

        public async Task DeleteTeamPreset(TeamId teamId, string presetId, bool raiseSync)
        {
            await _teamPersistence.DeleteTeamPreset(teamId, presetId);

            if (raiseSync)
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId));
        }

        public async Task UpdateTeams(List<RmpTeam> rmpTeams, List<TeamExtraInfo> teamExtraInfos)
        {
            // Extra info is saved before the team list, both inside one thread-pool task that the
            // progression wrapper reports on.
            var updateTeamsTask = Task.Run(async () =>
            {
                await _teamPersistence.UpdateTeamsExtraInfos(teamExtraInfos);
                await _teamPersistence.UpdateTeams(rmpTeams);
            });

            await ExecuteProgressionTask(updateTeamsTask, "Loading teams", StudioRuntimeTaskId.LoadingTeams);
        }

        public async Task UpdateTeamData(TeamData data)
        {
            var loadTeamMembersTask = _teamPersistence.UpdateTeamData(data);

            await ExecuteProgressionTask(loadTeamMembersTask, "Loading teams", StudioRuntimeTaskId.LoadingTeams);
        }

        public async Task<List<RmpTeam>> LoadTeams()
        {
            var loadDataTask = _teamPersistence.LoadTeams();

            await ExecuteProgressionTask(loadDataTask, "Loading teams", StudioRuntimeTaskId.LoadingTeams);

            return loadDataTask.Result;
        }

        public Task<List<RmpPreset>> LoadPresets(TeamId teamId) => _teamPersistence.LoadPresets(teamId);

        /// <summary>
        /// Searches only the loaded team's members and returns null if absent.
        /// </summary>
        public BeldaRel.models.StudioUser GetTeamUserById(UserId userId) => teamData.teamMembers.Find(x => x.userId == userId);

        public string GetTeamUsernameById(UserId userId)
        {
            // An unknown user raises UserNotFoundException instead of returning null.
            BeldaRel.models.StudioUser user = GetTeamUserById(userId) ?? throw new UserNotFoundException(userId);
            return user.displayName;
        }

        public void SetLoggedInUser(UserId userId)
        {
            // The store keys team selections by this user, so call this before selecting a team.
            _teamPersistence.SetLoggedInUser(userId);
        }
    }
}
