/*
 * Team data as received from the server: the team with member lists per role and its license,
 * small per-team records for asset count and avatar, and the plan entitlements nested inside the
 * license. JSON keys differ from some property names, so the JsonProperty attributes decide the
 * wire format. Roles arrive as strings and become RmpUserRole values through
 * RmpUser.UserRoleFromString.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models
{
    public class RmpTeam
    {
        [JsonProperty("team_id")] public TeamId team_id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string description { get; set; }
        public DateTime created_at { get; set; }
        public DateTime deleted_at { get; set; }
        public bool deleted { get; set; }
        public UserId created_by { get; set; }
        public List<UserId> users { get; set; }
        public List<UserId> rmp_members { get; set; }
        public List<UserId> rmp_billing_admins { get; set; }
        public List<UserId> rmp_owners { get; set; }
        public List<UserId> rmp_creators { get; set; }
        public List<UserId> rmp_viewers { get; set; }
        [JsonProperty("license")] public RmpTeamLicense TeamLicense { get; set; }
        /// <summary>
        /// Sums entry counts of the creator, owner and billing admin lists, treating a null list as
        /// 0; members and viewers are excluded. Example: 2 creators, 1 owner and a null admin list
        /// give 3. Entries are counted, not distinct users.
        /// </summary>
        public int PaidMembersCount { get { return (rmp_creators?.Count ?? 0) + (rmp_owners?.Count ?? 0) + (rmp_billing_admins?.Count ?? 0); } }
    }

    public class RmpTeamAssetCount
    {
        [JsonProperty("team_id")] public TeamId team_id { get; set; }
        public int asset_count { get; set; }
    }

    public class RmpTeamAvatar
    {
        public TeamId team_id { get; set;}
        public string image_url { get; set;}
    }

    /// <summary>
    /// Feature switches and numeric limits for a plan, read from the license's entitlements object.
    /// </summary>
    public class PlanEntitlements
    {
        [JsonProperty("plan")] public RmpPlanType PlanType { get; set; }
        [JsonProperty("access_livestreaming")] public bool AccessLiveStreaming { get; set; }
        [JsonProperty("offline_days")] public int OfflineDays { get; set; }
        [JsonProperty("access_face_capture")] public bool AccessFaceCapture { get; set; }
        [JsonProperty("access_export_advanced_file_formats")] public bool AccessExportAdvancedFileFormats { get; set; }
        [JsonProperty("access_export_skeleton_preset_overrides")] public bool AccessExportSkeletonPresetOverrides { get; set; }
        [JsonProperty("access_export_advanced_options")] public bool AccessExportAdvancedOptions { get; set; }
        [JsonProperty("export_options_presets_limit")] public int ExportOptionsPresetsLimit { get; set; }
        [JsonProperty("actor_presets_limit")] public int ActorPresetsLimit { get; set; }
        [JsonProperty("face_filters_presets_limit")] public int FaceFiltersPresetsLimit { get; set; }
        [JsonProperty("access_command_api_advanced_commands")] public bool AccessCommandApiAdvancedCommands { get; set; }
        [JsonProperty("access_retargeting")] public bool AccessRetargeting { get; set; }
        [JsonProperty("access_import_character")] public bool AccessImportCharacter { get; set; }
        [JsonProperty("access_recording_trigger_messages")] public bool AccessRecordingTriggerMessages { get; set; }
        [JsonProperty("creator_seats_limit")] public int CreatorSeatsLimit { get; set; }
        /// <summary>
        /// The JSON flag skip_asset_sync surfaces here as DisableSyncing.
        /// </summary>
        [JsonProperty("skip_asset_sync")] public bool DisableSyncing { get; set; }
    }

    public class RmpTeamLicense
    {
        [JsonProperty("team_id")] public TeamId TeamId { get; set; }
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("plan")] public RmpPlanType Plan { get; set; }
        [JsonProperty("expires_at")] public DateTime? ExpiresAt { get; set; }
        [JsonProperty("entitlements")] public PlanEntitlements PlanEntitlements { get; set; }
        /// <summary>
        /// Unknown or null role strings fall back to Viewer.
        /// </summary>
        public RmpUserRole UserRole { get { return RmpUser.UserRoleFromString(Role); } }
        /// <summary>
        /// A null ExpiresAt stays null. Otherwise the offset depends on the DateTime Kind: a UTC
        /// value gets offset zero, while a local or unspecified one takes the machine's local
        /// offset.
        /// </summary>
        public DateTimeOffset? ExpiresAtRelative { get { return ExpiresAt.HasValue ? (DateTimeOffset?) new DateTimeOffset(ExpiresAt.Value) : null; } }
    }
}
