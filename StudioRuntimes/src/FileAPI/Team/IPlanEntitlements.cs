/*
 * Exposes a team plan's grants as read-only properties: the plan type and optional expiry, the
 * offline window, on/off access flags for features and exports, integer caps on three kinds of
 * custom presets and on creator seats, and a flag that turns syncing off. ExpiresAt is nullable,
 * so callers must handle null.
 */
using System;
using GarmeDor.models;

namespace StudioRuntimes.FileAPI.Team
{
    /// <summary>
    /// What a team's plan grants: access flags, preset limits, seat limit and offline window.
    /// </summary>
    public interface IPlanEntitlements
    {
        RmpPlanType PlanType { get; }
        DateTimeOffset? ExpiresAt { get; }
        TimeSpan OfflineDuration { get; }

        bool AccessFaceCapture { get; }
        bool AccessLiveStreaming { get; }
        bool AccessExportAdvancedFileFormats { get; }
        bool AccessExportSkeletonPresetOverrides { get; }
        bool AccessExportAdvancedOptions { get; }

        int ExportOptionsPresetsLimit { get; }
        int ActorPresetsLimit { get; }
        int FaceFiltersPresetsLimit { get; }

        bool AccessCommandApiAdvancedCommands { get; }
        bool AccessRetargeting { get; }
        bool AccessImportCharacter { get; }
        bool AccessRecordingTriggerMessages { get; }

        int CreatorSeatsLimit { get; }
        bool DisableSyncing { get; }
    }
}
