/*
 * Supplies plan entitlements with every feature access flag on, presets limited to 20
 * export-option, 50 actor and 20 face-filter entries, and 21 days of offline use. The plan type
 * and creator seat limit come from the caller, or default to the basic creator plan with three
 * seats.
 */
using System;
using GarmeDor.models;

namespace StudioRuntimes.FileAPI.Team
{
    public sealed class PublicTestEnvironmentEntitlements : IPlanEntitlements
    {
        public PublicTestEnvironmentEntitlements()
        {
            PlanType = RmpPlanType.BasicCreator;
            CreatorSeatsLimit = 3;
        }

        public PublicTestEnvironmentEntitlements(RmpPlanType planType, int creatorSeatsLimit)
        {
            PlanType = planType;
            CreatorSeatsLimit = creatorSeatsLimit;
        }

        public RmpPlanType PlanType { get; }
        public DateTimeOffset? ExpiresAt => null;
        public TimeSpan OfflineDuration => TimeSpan.FromDays(21);

        public bool AccessFaceCapture => true;
        public bool AccessLiveStreaming => true;
        public bool AccessExportAdvancedFileFormats => true;
        public bool AccessExportSkeletonPresetOverrides => true;
        public bool AccessExportAdvancedOptions => true;

        public int ExportOptionsPresetsLimit => 20;
        public int ActorPresetsLimit => 50;
        public int FaceFiltersPresetsLimit => 20;

        public bool AccessCommandApiAdvancedCommands => true;
        public bool AccessRetargeting => true;
        public bool AccessImportCharacter => true;
        public bool AccessRecordingTriggerMessages => true;

        public int CreatorSeatsLimit { get; }
        public bool DisableSyncing => false;

        /// <summary>
        /// Built with the parameterless constructor, so it reports the basic creator plan and three
        /// seats while granting full feature access.
        /// </summary>
        public static readonly IPlanEntitlements Entitlements = new PublicTestEnvironmentEntitlements();
    }
}
