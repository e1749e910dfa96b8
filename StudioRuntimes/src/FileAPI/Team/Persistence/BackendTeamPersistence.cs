/*
 * Team persistence backed by a remote session rather than local files. Teams, licenses, members,
 * assets, avatars and presets are fetched from or sent to the session's APIs, and the results are
 * cached in the in-memory rootData and teamData. LoadTeams rebuilds the team list and derives
 * per-team entitlement info from each license; the later lookups read that info. The selected team
 * is stored in rootData per logged-in user, so SetLoggedInUser must run before SelectTeam or
 * selectedTeamId give meaningful results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Newtonsoft.Json;
using BeldaRel;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.inputs;
using GarmeDor.models.ValueObjects;
using Formatting = Newtonsoft.Json.Formatting;

namespace StudioRuntimes.FileAPI.Team.Persistence
{
    public class BackendTeamPersistence : ITeamPersistence, IDisposable
    {
        /// <summary>
        /// Recomputed on every read from rootData, for the user last passed to SetLoggedInUser.
        /// </summary>
        public TeamId selectedTeamId => rootData.GetSelectedTeamId(_loggedInUserId);

        private UserId _loggedInUserId;

        public TeamData teamData { get; } = new TeamData();
        public RootData rootData { get; } = new RootData();

        private readonly Session _session;

        public BackendTeamPersistence(Session session)
        {
            _session = session;
        }

        public void Dispose()
        {
        }

        public async Task<bool> SelectTeam(TeamId teamId)
        {
            // Returns true without calling the backend when the team is already the selected one.
            if (selectedTeamId == teamId) return true;

            // The local record is updated first because the next line reads selectedTeamId back to
            // send it to the session.
            rootData.SetSelectedTeamId(_loggedInUserId, teamId);
            await _session.SetCurrentTeamId(selectedTeamId);
            return true;
        }

        /// <summary>
        /// Throws NotSupportedException, as do the next two update methods.
        /// </summary>
        public Task UpdateTeams(List<RmpTeam> rmpTeams)
        {
            throw new System.NotSupportedException();
        }

        public Task UpdateTeamsExtraInfos(List<TeamExtraInfo> teamExtraInfos)
        {
            throw new System.NotSupportedException();
        }

        public Task UpdateTeamData(TeamData data)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Reads only the cache filled by LoadTeams; no backend call is made.
        /// </summary>
        public List<TeamExtraInfo> GetTeamsExtraInfo() => rootData.teamExtraInfos.Values.ToList();

        /// <summary>
        /// A team missing from the cache gives null instead of an exception.
        /// </summary>
        public TeamExtraInfo FindTeamExtraInfos(TeamId teamId)
        {
            return rootData.teamExtraInfos.TryGetValue(teamId, out var teamExtraInfo)
                ? teamExtraInfo
                : null;
        }

        public Task<List<RmpPreset>> LoadPresets(TeamId teamId) => _session.teamApi.ListPresets(teamId);

        /// <summary>
        /// Rejects a preset whose team_id differs from the target team, then copies its fields into
        /// the backend input type. Unlike UpdateTeamPreset, this copy does not carry is_deleted.
        /// </summary>
        public Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            if (rmpPreset.team_id != teamId) throw new InvalidOperationException("TeamId mismatch");
            
            var rmpPresetInput = new RmpPresetInput
            {
                team_id = teamId,
                preset_id = rmpPreset.preset_id,
                PresetType = rmpPreset.PresetType,
                name = rmpPreset.name,
                preset_data = rmpPreset.preset_data,
                last_modified = rmpPreset.last_modified,
                created_at = rmpPreset.created_at,
                created_by = rmpPreset.created_by,
                UserId = rmpPreset.user_id
            };

            return _session.teamApi.CreatePreset(rmpPresetInput);
        }

        /// <summary>
        /// Applies the same team check and field copy as creation, plus is_deleted, so a deletion
        /// flag can be sent through an update.
        /// </summary>
        public async Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            if (rmpPreset.team_id != teamId) throw new InvalidOperationException("TeamId mismatch");

            var input = new RmpPresetInput
            {
                team_id = teamId,
                preset_id = rmpPreset.preset_id,
                PresetType = rmpPreset.PresetType,
                name = rmpPreset.name,
                preset_data = rmpPreset.preset_data,
                is_deleted = rmpPreset.is_deleted,
                last_modified = rmpPreset.last_modified,
                created_at = rmpPreset.created_at,
                created_by = rmpPreset.created_by,
                UserId = rmpPreset.user_id
            };
            await _session.teamApi.UpdatePreset(input);
        }

        public async Task DeleteTeamPreset(TeamId teamId, string presetId)
        {
            await _session.teamApi.DeletePreset(presetId, teamId);
        }
        public void SetLoggedInUser(UserId loggedInUserId) => _loggedInUserId = loggedInUserId;

        /// <summary>
        /// Replaces all cached teams and extra infos with the backend's current list. The await
        /// comes before Clear, so a failed fetch leaves the old cache intact.
        /// </summary>
        public async Task<List<RmpTeam>> LoadTeams()
        {
            List<RmpTeam> backendTeams = await _session.ListMyTeamsWithLicenses();
            rootData.Clear();
            rootData.teams.AddRange(backendTeams);

            foreach (RmpTeam backendTeam in backendTeams)
            {
                TeamExtraInfo teamExtraInfo;
                try
                {
                    var license = backendTeam.TeamLicense;
                    var entitlements = license.PlanEntitlements;

                    // Offline window: a non-zero OfflineDays wins; otherwise starter plans get 1
                    // and every other plan gets 2. Example: OfflineDays 0 on a starter plan gives
                    // 1, and OfflineDays 5 gives 5 on any plan.
                    var offlineDurationDays = entitlements.OfflineDays != 0
                        ? entitlements.OfflineDays
                        : license.Plan == RmpPlanType.starter ? 1 : 2;
                    // A feature flag reads the same number as minutes instead of days, so a value
                    // of 2 becomes two minutes.
                    var offlineDurationSpan = Entities.Helper.FeatureFlags.NewSyncingFramework.UseOfflineDaysAsMinutes
                        ? TimeSpan.FromMinutes(offlineDurationDays)
                        : TimeSpan.FromDays(offlineDurationDays);

                    teamExtraInfo = new TeamExtraInfo()
                    {
                        TeamId = backendTeam.team_id,
                        PlanType = license.Plan,
                        ExpiresAt = license.ExpiresAtRelative,
                        OfflineDuration = offlineDurationSpan,
                        AccessFaceCapture = entitlements.AccessFaceCapture,
                        AccessLiveStreaming = entitlements.AccessLiveStreaming,
                        AccessExportAdvancedFileFormats = entitlements.AccessExportAdvancedFileFormats,
                        AccessExportSkeletonPresetOverrides = entitlements.AccessExportSkeletonPresetOverrides,
                        AccessExportAdvancedOptions = entitlements.AccessExportAdvancedOptions,
                        ExportOptionsPresetsLimit = entitlements.ExportOptionsPresetsLimit,
                        ActorPresetsLimit = entitlements.ActorPresetsLimit,
                        FaceFiltersPresetsLimit = entitlements.FaceFiltersPresetsLimit,
                        AccessCommandApiAdvancedCommands = entitlements.AccessCommandApiAdvancedCommands,
                        AccessRetargeting = entitlements.AccessRetargeting,
                        AccessImportCharacter = entitlements.AccessImportCharacter,
                        AccessRecordingTriggerMessages = entitlements.AccessRecordingTriggerMessages,
                        CreatorSeatsLimit = entitlements.CreatorSeatsLimit,
                        DisableSyncing = entitlements.DisableSyncing || Jalvorix.Configuration.SettingsManager.Current.GetValue("Debug:DisableSyncing", false),
                    };
                }
                catch (Exception e)
                {
                    // Any failure while reading the license or entitlements, such as a missing
                    // license object, lands here. The team then gets default info with a one-day
                    // (or, under the flag, one-minute) offline window, and the remaining teams
                    // still load.
                    Logger.GetLogger<BackendTeamPersistence>()
                        .WithSourceInfo()
                        .Warning(e, "Failed to fetch TeamLicense for team {TeamId}, defaulting to starter plan",
                            backendTeam.team_id);
                    teamExtraInfo = TeamExtraInfo.CreateDefaultInfo(backendTeam.team_id);
                    teamExtraInfo.OfflineDuration = Entities.Helper.FeatureFlags.NewSyncingFramework.UseOfflineDaysAsMinutes
                        ? TimeSpan.FromMinutes(1)
                        : TimeSpan.FromDays(1);
                }

                // Keyed by team id, which is the lookup that FindTeamExtraInfos uses.
                rootData.teamExtraInfos.Add(backendTeam.team_id, teamExtraInfo);
            }

            // Returns the cached list held by rootData, not the fetched list.
            return rootData.teams;
        }
        /// <summary>
        /// Both loaders refill the matching teamData list in place through LoadDataTask and return
        /// that list.
        /// </summary>
        public Task<List<StudioUser>> LoadTeamMembers(TeamId teamId) => LoadDataTask(_session.ListTeamMembers(selectedTeamId), teamData.teamMembers);

        public Task<List<RmpAsset>> LoadTeamAssets(TeamId teamId) => LoadDataTask(_session.ListTeamAssets(teamId), teamData.teamAssets);

        public Task LoadTeamMemberAvatars(TeamId teamId)
        {
            // Relies on LoadTeamMembers having filled teamData.teamMembers. With no members, it
            // logs a warning and returns a completed task without calling the backend.
            if (teamData.teamMembers.Count == 0)
            {
                Logger.GetLogger<BackendTeamPersistence>()
                    .Warning(GetType().Name + ".LoadTeamMemberAvatars() || Trying to load user avatars for 0 team members");
                return Task.CompletedTask;
            }

            // Runs on the thread pool. The avatar list is fetched once, then each member's image
            // is downloaded in turn.
            return Task.Run(async () =>
            {
                var userAvatars = await _session.ListTeamMembersAvatars(teamId);

                foreach (var user in teamData.teamMembers)
                {
                    // Each member has its own try, so a failed lookup or download is logged and
                    // the loop moves on to the next member.
                    try
                    {
                        // When no avatar matches the member, userAvatar is null and a null URL is
                        // passed on.
                        var userAvatar = userAvatars.Find(a => a.user_id == user.userId);
                        var avatarByteArray = await _session.GenerateAvatarFromURL(userAvatar?.image_url);
                        user.UpdateAvatar(avatarByteArray);
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger<BackendTeamPersistence>().Warning(
                            $"Failed to load avatar for user: {user.userId}, with exception:{e}");
                    }
                }
            });
        }
        
        public Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId) => _session.ReportLastSeen(teamId);
        
        /// <summary>
        /// Awaits the fetch, then replaces the contents of the given EventList and returns that
        /// same list instance, not the fetched one.
        /// </summary>
        private async Task<List<T>> LoadDataTask<T>(Task<List<T>> task, EventList<T> list)
        {
            var result = await task;

            // A null result is logged and returned as null, and the list keeps its old contents.
            if (result == null)
            {
                Logger.GetLogger<BackendTeamPersistence>().Error("Cannot add incoming list as being null");
                return null;
            }

            list.Clear();
            list.AddRange(result);
            return list;
        }
    }
}
