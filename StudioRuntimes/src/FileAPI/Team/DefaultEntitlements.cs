/*
 * Supplies a fixed set of plan entitlements: the basic creator plan with no expiry and one day of
 * offline use. Every feature access flag is off, there are no export-option or face-filter
 * presets, and actor presets and creator seats are each limited to three.
 */
using System;
using GarmeDor.models;

namespace StudioRuntimes.FileAPI.Team
{
    public sealed class DefaultEntitlements : IPlanEntitlements
    {
        public DefaultEntitlements()
        {
        }

        public RmpPlanType PlanType => RmpPlanType.BasicCreator;
        public DateTimeOffset? ExpiresAt => null;
        public TimeSpan OfflineDuration => TimeSpan.FromDays(1);

        public bool AccessFaceCapture => false;
        public bool AccessLiveStreaming => false;
        public bool AccessExportAdvancedFileFormats => false;
        public bool AccessExportSkeletonPresetOverrides => false;
        public bool AccessExportAdvancedOptions => false;

        public int ExportOptionsPresetsLimit => 0;
        public int ActorPresetsLimit => 3;
        public int FaceFiltersPresetsLimit => 0;

        public bool AccessCommandApiAdvancedCommands => false;
        public bool AccessRetargeting => false;
        public bool AccessImportCharacter => false;
        public bool AccessRecordingTriggerMessages => false;

        public int CreatorSeatsLimit => 3;
        public bool DisableSyncing => false;

        /// <summary>
        /// Shared instance that TeamExtraInfo.CreateDefaultInfo reads its defaults from; every
        /// member returns a constant, so one instance serves all callers.
        /// </summary>
        public static readonly IPlanEntitlements Entitlements = new DefaultEntitlements();
    }
}
