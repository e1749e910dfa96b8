/*
 * Declares the commercial side of the runtime: the selected team's plan entitlements with a change
 * event, team asset counts and plan types, and whether a trial kind was used.
 */
using System;
using System.Threading.Tasks;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Team;

namespace StudioRuntimes.Managers
{
    public interface ICommercialManager : IDisposable
    {
        event EventHandler<EventArgs> onAssetChanged;
        event EventHandler<IPlanEntitlements> onSelectedTeamEntitlementsChanged;

        bool IsPublicTestEnvironment { get; }

        IPlanEntitlements GetSelectedTeamEntitlementsOrDefault();
        Task<RmpTeamAssetCount> GetTeamAssetCount(TeamId teamId);
        RmpPlanType GetTeamStudioPlanType(TeamId teamId);
        /// <summary>
        /// ignorePersonalTrials defaults to false.
        /// </summary>
        Task<bool> HasUsedTrial(TrialTypes trialType, bool ignorePersonalTrials = false);
    }
}
