/*
 * Holds root-level team state and converts it to and from bytes through a private persisted shape:
 * the team list, extra info per team and each user's selected team. Serialize flattens id keys to
 * their string values, and Deserialize rebuilds ids from those strings, because the persisted
 * dictionaries are keyed by string. UpdateFrom copies another instance's contents into this one so
 * the owning object stays the same. TeamData groups the member, asset and preset lists of one
 * team.
 */
using System.Collections.Generic;
using Entities.Abstractions;
using Entities.Abstractions.Generics;
using Entities.Persistence.Serializer;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Team
{
    public class RootData
    {
        public readonly EventList<RmpTeam> teams = new EventList<RmpTeam>();
        public readonly Dictionary<TeamId, TeamExtraInfo> teamExtraInfos = new Dictionary<TeamId, TeamExtraInfo>();
        /// <summary>
        /// Private so selections change only through SetSelectedTeamId; GetSelectedTeamId returns
        /// null for a user with no entry.
        /// </summary>
        private readonly Dictionary<UserId, TeamId> _selectedTeamPerUser = new Dictionary<UserId, TeamId>();

        public TeamId GetSelectedTeamId(UserId userId)
        {
            return _selectedTeamPerUser.TryGetValue(userId, out var teamId) ? teamId : null;
        }

        public void SetSelectedTeamId(UserId userId, TeamId teamId)
        {
            _selectedTeamPerUser[userId] = teamId;
        }

        public static byte[] Serialize(IDataSerializer dataSerializer, RootData rootData)
        {
            var s = new Persisted();
            // Example: a user id whose Value is "u1" selecting a team whose Value is "t1" is
            // written as the string pair "u1", "t1".
            foreach (var pair in rootData._selectedTeamPerUser)
                s.selectedTeamPerUser.Add(pair.Key.Value, pair.Value.Value);
            s.teams.AddRange(rootData.teams);
            foreach (var pair in rootData.teamExtraInfos)
                s.teamExtraInfos.Add(pair.Key.Value, pair.Value);

            return dataSerializer.Serialize(s);
        }

        public static RootData Deserialize(IDataSerializer dataSerializer, byte[] rawData)
        {
            var deserialized = dataSerializer.Deserialize<Persisted>(rawData);
            var result = new RootData();
            foreach (var pair in deserialized.selectedTeamPerUser)
                result._selectedTeamPerUser.Add(
                    UserId.FromString(pair.Key),
                    TeamId.FromString(pair.Value));
            foreach (var pair in deserialized.teamExtraInfos)
                result.teamExtraInfos.Add(
                    TeamId.FromString(pair.Key),
                    pair.Value);
            result.teams.AddRange(deserialized.teams);
            return result;
        }

        /// <summary>
        /// Serialization shape with plain string keys, used only inside Serialize and Deserialize.
        /// </summary>
        private class Persisted
        {
            public readonly EventList<RmpTeam> teams = new EventList<RmpTeam>();
            public readonly Dictionary<string, TeamExtraInfo> teamExtraInfos = new Dictionary<string, TeamExtraInfo>();
            public readonly Dictionary<string, string> selectedTeamPerUser = new Dictionary<string, string>();
        }

        /// <summary>
        /// Empties teams and extra info only; per-user selections are left in place.
        /// </summary>
        public void Clear()
        {
            teams.Clear();
            teamExtraInfos.Clear();
        }

        /// <summary>
        /// Replaces all three collections with the other instance's entries; the TeamExtraInfo
        /// objects are shared by reference, not copied.
        /// </summary>
        public void UpdateFrom(RootData other)
        {
            teams.Clear();
            teams.AddRange(other.teams);
            teamExtraInfos.Clear();
            foreach (var pair in other.teamExtraInfos)
            {
                teamExtraInfos.Add(pair.Key, pair.Value);
            }

            _selectedTeamPerUser.Clear();
            foreach (var pair in other._selectedTeamPerUser)
            {
                _selectedTeamPerUser.Add(pair.Key, pair.Value);
            }
        }
    }

    /// <summary>
    /// The lists are readonly fields, so LocalTeamPersistence clears and refills their contents
    /// rather than replacing the lists.
    /// </summary>
    public class TeamData
    {
        public readonly EventList<BeldaRel.models.StudioUser> teamMembers = new EventList<BeldaRel.models.StudioUser>();
        public readonly EventList<RmpAsset> teamAssets = new EventList<RmpAsset>();
        public readonly List<RmpPreset> teamPresets = new List<RmpPreset>();
    }
}
