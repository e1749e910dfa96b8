/*
 * Keeps team state on the local disk in two layers. A root file in the application folder holds
 * the team list, each team's extra info and each user's selected team. Per-team data (members,
 * assets, presets) goes through the base class's LoadData and SaveData, called with the selected
 * team id. LoadTeams reads the root file. SelectTeam stores the user's choice, saves the root file
 * and reloads that team's data, and the preset methods edit the cached team data and save it
 * again. SetLoggedInUser must be called first, because selections are looked up by that user id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Entities.Abstractions;
using Entities.Abstractions.Helper.IO;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using BeldaRel.models;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.FileAPI.Team
{
    public class LocalTeamPersistence : LocalDataPersistenceBase<TeamData>, ITeamPersistence
    {
        /// <summary>
        /// RootData class to store teams per logged in user. The file will be located at the root of the application folder.
        /// RootData file name = TeamData.json
        ///
        /// RootData should be refreshed in the `LoadRootData` method (Called in `LoadTeams`)
        /// RootData should be saved on changes
        /// TeamData should be refreshed/saved when we select a team
        /// </summary>

        public RootData rootData { get; } = new RootData();

        /// <summary>
        /// When true, SaveRootData writes the root file encrypted and Base64-encoded; LoadRootData
        /// accepts either form whatever this flag holds.
        /// </summary>
        private readonly bool _encrypt;
        private const string TEAM_DATA_FILE_NAME = "TeamData.json";

        public LocalTeamPersistence(string applicationPath, bool encrypt = true) : base(applicationPath)
        {
            _encrypt = encrypt;
        }

        /// <summary>
        /// GetRootDataPath builds the root file path from this same name.
        /// </summary>
        protected override string GetDataFileName() => TEAM_DATA_FILE_NAME;

        /// <summary>
        /// Copies into the existing data object instead of replacing it, so the lists reached
        /// through teamData stay the same objects; each list is cleared first so entries are not
        /// doubled.
        /// </summary>
        protected override void UpdateFromLocalFile(TeamData teamData)
        {
            // Copy all elements from your loaded teamData to `data` to refresh the cached value
            data.teamMembers.Clear();
            data.teamMembers.AddRange(teamData.teamMembers);

            data.teamAssets.Clear();
            data.teamAssets.AddRange(teamData.teamAssets);

            data.teamPresets.Clear();
            data.teamPresets.AddRange(teamData.teamPresets);
        }

        // The following functions are called by the `TeamAPI`

        public Task<List<RmpAsset>> LoadTeamAssets(TeamId teamId)
        {
            // The teamId argument is not read; this returns the cached list of the loaded team
            // itself, so later clears and refills show through it.
            return Task.FromResult<List<RmpAsset>>(teamData.teamAssets);
        }

        /// <summary>
        /// Example: with applicationPath "C:\App" on Windows this gives "C:\App\TeamData.json".
        /// </summary>
        private string GetRootDataPath() => $"{applicationPath}{Path.DirectorySeparatorChar}{GetDataFileName()}";

        public Task LoadTeamMemberAvatars(TeamId teamId)
        {
            // Nothing is loaded here; the returned task is already complete.
            return Task.CompletedTask;
        }

        public Task<List<StudioUser>> LoadTeamMembers(TeamId teamId)
        {
            return Task.FromResult<List<StudioUser>>(teamData.teamMembers);
        }

        public async Task<List<RmpTeam>> LoadTeams()
        {
            // If no root file exists, rootData keeps what it already held and that list is
            // returned.
            await LoadRootData();
            return rootData.teams;
        }

        /// <summary>
        /// Nothing is stored; the record is stamped with the current Unix time in seconds, cast to
        /// int.
        /// </summary>
        public Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId)
        {
            // I am online!
            return Task.FromResult(new RmpTeamUsersLastSeen
            {
                team_id = teamId,
                user_id = UserId.New(),
                last_seen = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }

        public async Task<bool> SelectTeam(TeamId teamId)
        {
            // Only a change of team is validated and written to the root file; reselecting the
            // current team skips straight to reloading its data.
            if (selectedTeamId != teamId)
            {
                // The team must already be in rootData.teams, so LoadTeams or UpdateTeams has to
                // run first or this throws.
                if (rootData.teams.All(x => x.team_id != teamId))
                    throw new Exception("Team not found.");

                rootData.SetSelectedTeamId(_userId, teamId);
                await SaveRootData();
            }

            // Clears the cached lists first so no entries of the previously selected team remain
            // before the new team's data is loaded.
            teamData.teamPresets.Clear();
            teamData.teamAssets.Clear();
            teamData.teamMembers.Clear();

            // Reads the id back from rootData for the logged-in user; after the branch above it
            // equals teamId.
            await LoadData(rootData.GetSelectedTeamId(_userId), null);
            return true;
        }

        public async Task UpdateTeams(List<RmpTeam> rmpTeams)
        {
            // Replaces the whole team list; per-user selections are kept as they are, even for a
            // team no longer listed.
            rootData.teams.Clear();
            rootData.teams.AddRange(rmpTeams);
            await SaveRootData();
        }

        public async Task UpdateTeamsExtraInfos(List<TeamExtraInfo> teamExtraInfos)
        {
            rootData.teamExtraInfos.Clear();
            // Dictionary.Add throws on a duplicate TeamId in the input, after the old entries are
            // cleared and before anything is saved.
            foreach (var extraInfo in teamExtraInfos)
                rootData.teamExtraInfos.Add(extraInfo.TeamId, extraInfo);

            await SaveRootData();
        }

        public async Task UpdateTeamData(TeamData data)
        {
            // Only members and assets are replaced; cached presets stay, and the result is saved
            // under the selected team.
            teamData.teamMembers.Clear();
            teamData.teamMembers.AddRange(data.teamMembers);
            teamData.teamAssets.Clear();
            teamData.teamAssets.AddRange(data.teamAssets);
            await SaveData(selectedTeamId);
        }

        public List<TeamExtraInfo> GetTeamsExtraInfo()
        {
            return rootData.teamExtraInfos.Values.ToList();
        }

        public TeamExtraInfo FindTeamExtraInfos(TeamId teamId)
        {
            // Returns null for a team with no extra info instead of throwing.
            return rootData.teamExtraInfos.TryGetValue(teamId, out var teamInfo) ? teamInfo : null;
        }

        public Task<List<RmpPreset>> LoadPresets(TeamId teamId)
        {
            return Task.FromResult(teamData.teamPresets);
        }

        public async Task<RmpPreset> CreateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            // Both the argument and the preset's own team id must equal the selected team, since
            // the cache holds only that team's presets.
            if (teamId != selectedTeamId || teamId != rmpPreset.team_id)
                throw new InvalidOperationException("TeamId mismatch");

            teamData.teamPresets.Add(rmpPreset);
            await SaveData(selectedTeamId);
            return rmpPreset;
        }

        public async Task UpdateTeamPreset(TeamId teamId, RmpPreset rmpPreset)
        {
            if (teamId != selectedTeamId || teamId != rmpPreset.team_id)
                throw new InvalidOperationException("TeamId mismatch");

            // Finds the cached preset by team and preset id and overwrites its fields in place, so
            // references to that object see the new values.
            var localRmpPreset =
                teamData.teamPresets.Find(x => x.team_id == teamId && x.preset_id == rmpPreset.preset_id)
                ?? throw new InvalidOperationException($"RmpPreset with id:{rmpPreset.preset_id} not found");

            localRmpPreset.PresetType = rmpPreset.PresetType;
            localRmpPreset.name = rmpPreset.name;
            localRmpPreset.preset_data = rmpPreset.preset_data;
            localRmpPreset.last_modified = rmpPreset.last_modified;
            localRmpPreset.created_at = rmpPreset.created_at;
            localRmpPreset.created_by = rmpPreset.created_by;
            await SaveData(selectedTeamId);
        }

        public async Task DeleteTeamPreset(TeamId teamId, string presetId)
        {
            // Unlike create and update, no team check is made here; deleting an unknown preset
            // removes nothing and skips the save.
            int removeCount =
                teamData.teamPresets.RemoveAll(x => x.team_id == teamId && x.preset_id == presetId);

            if (removeCount > 0)
                await SaveData(selectedTeamId);
        }


        // Active teamId

        public TeamData teamData => data;
        /// <summary>
        /// Null when the logged-in user has no stored selection.
        /// </summary>
        public TeamId selectedTeamId => rootData.GetSelectedTeamId(_userId);

        private UserId _userId;

        public void SetLoggedInUser(UserId loggedInUserId)
        {
            _userId = loggedInUserId;
        }

        private async Task LoadRootData()
        {
            string rootDataPath = GetRootDataPath();

            // A missing root file is not an error; rootData keeps its current contents.
            if (!IOHelper.FileExists(rootDataPath))
                return;

            byte[] storedData = await IOHelper.ReadFileBytesAsync(rootDataPath);
            byte[] rawData;
            try
            {
                // Try to decrypt. Will throw if it's not encrypted.
                rawData = Convert.FromBase64String(Encoding.ASCII.GetString(storedData));
                rawData = CryptoHelper.Decrypt(rawData);
            }
            catch
            {
                // Fall back to treating the data as unencrypted
                rawData = storedData;
            }

            // Deserializes into a new instance and copies it into the existing rootData, so the
            // object exposed by the rootData property stays the same.
            rootData.UpdateFrom(RootData.Deserialize(dataSerializer, rawData));
        }

        private async Task SaveRootData()
        {
            var rawData = RootData.Serialize(dataSerializer, rootData);
            // Mirrors LoadRootData: encrypt, Base64-encode and store as ASCII bytes, or write the
            // serialized bytes unchanged.
            byte[] dataToStore = _encrypt
                ? Encoding.ASCII.GetBytes(Convert.ToBase64String(CryptoHelper.Encrypt(rawData)))
                : rawData;

            await IOHelper.WriteToFileAsync(GetRootDataPath(), dataToStore);
        }
    }
}
