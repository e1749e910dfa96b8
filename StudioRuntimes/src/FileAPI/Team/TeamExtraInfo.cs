/*
 * Carries one team's plan entitlements as a settable object whose properties map to snake_case
 * JSON field names through Newtonsoft attributes. JSON with those names binds to it and is read
 * back through IPlanEntitlements. CreateDefaultInfo fills every entitlement for a given team id
 * from the shared DefaultEntitlements instance, giving the basic creator plan with all feature
 * access off. RootData stores these objects keyed by team id, and TeamAPI reads their
 * OfflineDuration.
 */
using System;
using Newtonsoft.Json;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Team
{
    public sealed class TeamExtraInfo : IPlanEntitlements
    {
        /// <summary>
        /// Each value is read from DefaultEntitlements at call time, so changes there change what
        /// this returns.
        /// </summary>
        public static TeamExtraInfo CreateDefaultInfo(TeamId teamId)
        {
            return new TeamExtraInfo
            {
                TeamId = teamId,
                PlanType = DefaultEntitlements.Entitlements.PlanType,
                ExpiresAt = DefaultEntitlements.Entitlements.ExpiresAt,
                OfflineDuration = DefaultEntitlements.Entitlements.OfflineDuration,

                AccessFaceCapture = DefaultEntitlements.Entitlements.AccessFaceCapture,
                AccessLiveStreaming = DefaultEntitlements.Entitlements.AccessLiveStreaming,
                AccessExportAdvancedFileFormats = DefaultEntitlements.Entitlements.AccessExportAdvancedFileFormats,
                AccessExportSkeletonPresetOverrides = DefaultEntitlements.Entitlements.AccessExportSkeletonPresetOverrides,
                AccessExportAdvancedOptions = DefaultEntitlements.Entitlements.AccessExportAdvancedOptions,

                ExportOptionsPresetsLimit = DefaultEntitlements.Entitlements.ExportOptionsPresetsLimit,
                ActorPresetsLimit = DefaultEntitlements.Entitlements.ActorPresetsLimit,
                FaceFiltersPresetsLimit = DefaultEntitlements.Entitlements.FaceFiltersPresetsLimit,

                AccessCommandApiAdvancedCommands = DefaultEntitlements.Entitlements.AccessCommandApiAdvancedCommands,
                AccessRetargeting = DefaultEntitlements.Entitlements.AccessRetargeting,
                AccessImportCharacter = DefaultEntitlements.Entitlements.AccessImportCharacter,
                AccessRecordingTriggerMessages = DefaultEntitlements.Entitlements.AccessRecordingTriggerMessages,

                CreatorSeatsLimit = DefaultEntitlements.Entitlements.CreatorSeatsLimit,
                DisableSyncing = DefaultEntitlements.Entitlements.DisableSyncing,
            };
        }

        /// <summary>
        /// Should equal the key RootData stores the entry under; TeamAPI.GetTeamExtraInfo matches
        /// on this property.
        /// </summary>
        [JsonProperty("team_id")]
        public TeamId TeamId { get; set; }

        [JsonProperty("plan_type")]
        public RmpPlanType PlanType { get; set; }

        /// <summary>
        /// Nullable; both fixed entitlement sets leave it null.
        /// </summary>
        [JsonProperty("expires_at")]
        public DateTimeOffset? ExpiresAt { get; set; }
        /// <summary>
        /// Serialized with Newtonsoft's TimeSpan handling, for example "1.00:00:00" for one day.
        /// </summary>
        [JsonProperty("offline_duration")]
        public TimeSpan OfflineDuration { get; set; }

        [JsonProperty("access_face_capture")]
        public bool AccessFaceCapture { get; set; }

        /// <summary>
        /// The JSON name is access_livestreaming, with no underscore between the two words.
        /// </summary>
        [JsonProperty("access_livestreaming")]
        public bool AccessLiveStreaming { get; set; }

        [JsonProperty("access_export_advanced_file_formats")]
        public bool AccessExportAdvancedFileFormats { get; set; }

        [JsonProperty("access_export_skeleton_preset_overrides")]
        public bool AccessExportSkeletonPresetOverrides { get; set; }

        [JsonProperty("access_export_advanced_options")]
        public bool AccessExportAdvancedOptions { get; set; }

        /// <summary>
        /// Plain counts; the defaults are zero here and for face-filter presets, and three for
        /// actor presets.
        /// </summary>
        [JsonProperty("export_options_presets_limit")]
        public int ExportOptionsPresetsLimit { get; set; }

        [JsonProperty("actor_presets_limit")]
        public int ActorPresetsLimit { get; set; }

        [JsonProperty("face_filters_presets_limit")]
        public int FaceFiltersPresetsLimit { get; set; }

        [JsonProperty("access_command_api_advanced_commands")]
        public bool AccessCommandApiAdvancedCommands { get; set; }

        [JsonProperty("access_retargeting")]
        public bool AccessRetargeting { get; set; }

        [JsonProperty("access_import_character")]
        public bool AccessImportCharacter { get; set; }

        [JsonProperty("access_recording_trigger_messages")]
        public bool AccessRecordingTriggerMessages { get; set; }

        /// <summary>
        /// Defaults to three seats through DefaultEntitlements.
        /// </summary>
        [JsonProperty("creator_seats_limit")]
        public int CreatorSeatsLimit { get; set; }

        /// <summary>
        /// False in both fixed entitlement sets.
        /// </summary>
        [JsonProperty("disable_syncing")]
        public bool DisableSyncing { get; set; }
    }
}
