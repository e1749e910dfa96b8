/*
 * Tracks plan entitlements, asset-change notifications and trial usage for the signed-in user and
 * the selected team, drawing on the session and a local team API. `Initialize` must run before any
 * method that reads `_localTeamAPI`. `Initialize` also subscribes to the session notifier, which
 * `DeInitialize` or `Dispose` undoes. Entitlements are cached by `LoadSelectedTeamEntitlements`
 * and read back through `GetSelectedTeamEntitlementsOrDefault`, which wraps them when running in
 * the public test environment.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Entities.Extensions;
using BeldaRel;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Team;

namespace StudioRuntimes.Managers
{
    public class CommercialManager : ICommercialManager
    {
        /// <summary>
        /// Null until `LoadSelectedTeamEntitlements` runs; it holds the selected team's
        /// `TeamExtraInfo`, used as its entitlements.
        /// </summary>
        private IPlanEntitlements _selectedTeamEntitlements;
        private ITeamAPI _localTeamAPI;

        private readonly Session _session;
        private readonly ILogger _logger;
        
        public event EventHandler<EventArgs> onAssetChanged;
        public event EventHandler<IPlanEntitlements> onSelectedTeamEntitlementsChanged;
        
        public bool IsPublicTestEnvironment { get; }

        public CommercialManager(ILogger logger, Session session, bool isPublicTestEnvironment)
        {
            _logger = logger.ForContext<CommercialManager>();
            _session = session;
            IsPublicTestEnvironment = isPublicTestEnvironment;
        }

        public void Initialize(ITeamAPI localTeamAPI)
        {
            _localTeamAPI = localTeamAPI;
            // Session asset changes are forwarded as a payload-free `onAssetChanged` event, so
            // listeners learn only that something changed.
            _session.notifier.onAssetChanged += Notifier_onAssetChanged;
        }

        public void DeInitialize()
        {
            _session.notifier.onAssetChanged -= Notifier_onAssetChanged;
        }

        public void Dispose()
        {
            DeInitialize();
        }

        private void Notifier_onAssetChanged(object sender, RmpAsset e)
        {
            onAssetChanged?.Invoke(this, EventArgs.Empty);
        }

        public IPlanEntitlements GetSelectedTeamEntitlementsOrDefault()
        {
            // In the public test environment only the plan type and creator seat limit carry over
            // into a `PublicTestEnvironmentEntitlements`; with nothing loaded yet, its
            // parameterless form is used instead.
            if (IsPublicTestEnvironment)
            {
                return _selectedTeamEntitlements != null
                    ? new PublicTestEnvironmentEntitlements(_selectedTeamEntitlements.PlanType, _selectedTeamEntitlements.CreatorSeatsLimit)
                    : new PublicTestEnvironmentEntitlements();
            }

            return _selectedTeamEntitlements ?? DefaultEntitlements.Entitlements;
        }

        public async Task<RmpTeamAssetCount> GetTeamAssetCount(TeamId teamId)
        {
            return await _session.GetTeamAssetCount(teamId);
        }
        
        public RmpPlanType GetTeamStudioPlanType(TeamId teamId)
        {
            TeamExtraInfo teamExtraInfo = _localTeamAPI.GetTeamExtraInfo(teamId);
            
            return teamExtraInfo.PlanType;
        }
        
        internal void LoadSelectedTeamEntitlements()
        {
            // The cached value is replaced on every call, and listeners receive the resolved
            // result, which is wrapped or defaulted, rather than the raw team info.
            _selectedTeamEntitlements = _localTeamAPI.GetTeamExtraInfo(_localTeamAPI.selectedTeamId);
            
            onSelectedTeamEntitlementsChanged?.Invoke(this, GetSelectedTeamEntitlementsOrDefault());
        }

        public async Task<bool> HasUsedTrial(TrialTypes trialType, bool ignorePersonalTrials = false)
        {
            var usedTrials = await _session.GetUsedTrials();
            var usedTeamTrials = _localTeamAPI.selectedTeamId != null ? await _session.GetUsedTeamTrials(_localTeamAPI.selectedTeamId) : null;
            
            // A trial counts as used when any recorded entry contains the trial type's description
            // as a substring.
            bool usedByUser = usedTrials != null && usedTrials.Any(trial => trial.Contains(trialType.GetDescription()));
            bool usedByTeam = usedTeamTrials != null && usedTeamTrials.Any(trial => trial.Contains(trialType.GetDescription()));

            // With a team selected, `ignorePersonalTrials` true checks only the team's record,
            // otherwise either record counts. With no team selected, only the user's record is
            // checked and the flag is ignored.
            return _localTeamAPI.selectedTeamId != null ? ignorePersonalTrials ? usedByTeam : usedByUser || usedByTeam : usedByUser;
        }
    }
}
