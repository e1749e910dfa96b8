/*
 * Wraps the authenticated team endpoint. Each public method pairs a document from RmpSchema with
 * an anonymous variables object, calls the inherited Query, Mutation or Subscribe, and unwraps the
 * single root field of the typed response. Several queries ask the base class to keep results for
 * an hour or a day, and some also request long-term caching. The two Invalidate methods rebuild
 * the same request keys to drop those entries. Subscription documents are built from user and
 * device ids, and the matching Unsubscribe methods rebuild the same text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GraphQL;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using GarmeDor.models.responses;
using GarmeDor.models.ValueObjects;
using GarmeDor.schemas;
using Serilog;

namespace GarmeDor
{
    /// <summary>
    /// Client for the authenticated team, license and device-access GraphQL endpoint; endpoint and
    /// realtime id come from JalvorixUrls for the chosen environment.
    /// </summary>
    public class RmpApi : AppSyncClient
    {
        /// <summary>
        /// The logger gets an RmpApi context before the base constructor receives it, together with
        /// the endpoint and realtime id for env.
        /// </summary>
        public RmpApi(ILogger logger, AuthEnvironment env = AuthEnvironment.Production, ResiliencePolicy policy = default) 
            : base(logger.ForContext<RmpApi>(), JalvorixUrls.GetRmpApiUrl(env), JalvorixUrls.GetRmpApiRealTimeId(env), policy) { } 
        /// <summary>
        /// Chains to the first constructor, passing the shared AppSync policy from
        /// ResiliencePolicyProvider.
        /// </summary>
        public RmpApi(ILogger logger, AuthEnvironment env = AuthEnvironment.Production) 
            : this(logger, env, ResiliencePolicyProvider.GetSharedAppSyncPolicy()) { }
        
        /// <summary>
        /// This is async void, so callers cannot await it, and the removals finish some time after
        /// it returns.
        /// </summary>
        public async void InvalidateUserLevelCache()
        {
            // The team list is read first, possibly from cache, because its team ids are needed
            // before its own entry is removed. Removing that entry first would force a fresh fetch
            // here.
            var teams = await ListMyTeamsWithLicenses();
            foreach (var team in teams)
            {
                InvalidateTeamLevelCache(team.team_id);
            }
            
            // These keys are built without variables, matching the parameterless queries in
            // ListMyTeamsWithLicenses and GetUsedTrials.
            RemoveCacheEntry(GetRequestKey(RmpSchema.Queries.ListMyTeamsWithLicenses));
            RemoveCacheEntry(GetRequestKey(RmpSchema.Queries.GetUsedTrials));
        }

        /// <summary>
        /// Each key uses the same query text and { team_id } shape that the query methods pass. If
        /// a query's variables change, its key here must change too, or the entry will not be
        /// matched.
        /// </summary>
        public void InvalidateTeamLevelCache(TeamId teamId)
        {
            RemoveCacheEntry(GetRequestKey(RmpSchema.Queries.GetTeamLicense, new { team_id = teamId }));
            RemoveCacheEntry(GetRequestKey(RmpSchema.Queries.GetTeamDetails, new { team_id = teamId }));
            RemoveCacheEntry(GetRequestKey(RmpSchema.Queries.ListUserDevices, new { team_id = teamId }));
            RemoveCacheEntry(GetRequestKey(RmpSchema.Queries.GetUsedTeamTrials, new { team_id = teamId }));
        }

        /// <summary>
        /// Kept for an hour in memory, with long-term caching requested; this list also drives
        /// InvalidateUserLevelCache.
        /// </summary>
        public async Task<List<RmpTeam>> ListMyTeamsWithLicenses()
        {
            var res = await Query<ListMyTeamsWithLicensesResponse>(RmpSchema.Queries.ListMyTeamsWithLicenses,
                lifetimeInMemory: TimeSpan.FromHours(1),
                useLongTermCaching: true,
                throwOnError: true);
            return res.Data.ListMyTeamsWithLicenses;
        }

        /// <summary>
        /// Returns null when Query returns null. The entry lasts an hour and is removed by
        /// InvalidateTeamLevelCache.
        /// </summary>
        public async Task<RmpTeamLicense> GetTeamLicense(TeamId teamId, bool throwOnError = false)
        {
            var res = await Query<GetTeamLicenseResponse>(RmpSchema.Queries.GetTeamLicense,
                new { team_id = teamId},
                lifetimeInMemory: TimeSpan.FromHours(1),
                throwOnError:throwOnError);
            return res?.Data.GetTeamLicense;
        }

        /// <summary>
        /// Unwraps two levels, GetTeamDetails then Users, matching the users{...} selection in the
        /// document.
        /// </summary>
        public async Task<List<RmpUser>> GetTeamDetails(TeamId teamId)
        {
            var res = await Query<GetTeamDetailsResponse>(RmpSchema.Queries.GetTeamDetails, 
                new { team_id = teamId},
                lifetimeInMemory: TimeSpan.FromDays(1),
                useLongTermCaching: true,
                throwOnError: true);
            return res?.Data.GetTeamDetails.Users;
        }

        /// <summary>
        /// Unlike the other team queries, no lifetime is passed here.
        /// </summary>
        public async Task<List<RmpUserDevices>> ListUserDevices(TeamId teamId, bool throwOnError = false)
        {
            var res = await Query<ListUserDevicesResponse>(RmpSchema.Queries.ListUserDevices,  
                new { team_id = teamId }, 
                throwOnError:throwOnError);
            return res?.Data.ListUserDevices;
        }
        
        /// <summary>
        /// Takes no variables, so its key is the one InvalidateUserLevelCache removes.
        /// </summary>
        public async Task<List<string>> GetUsedTrials()
        {
            var res = await Query<GetUsedTrialsResponse>(RmpSchema.Queries.GetUsedTrials,
                lifetimeInMemory: TimeSpan.FromDays(1), 
                useLongTermCaching: true);
            return res?.Data.GetUsedTrials;
        }
        
        /// <summary>
        /// Uses the same per-team key shape that InvalidateTeamLevelCache rebuilds.
        /// </summary>
        public async Task<List<string>> GetUsedTeamTrials(TeamId teamId)
        {
            var res = await Query<GetUsedTeamTrialsResponse>(RmpSchema.Queries.GetUsedTeamTrials, 
                new { team_id = teamId }, 
                lifetimeInMemory: TimeSpan.FromDays(1), useLongTermCaching: true);
            return res?.Data.GetUsedTeamTrials;
        }

        public async Task<RmpUserDevices> InvokeDeviceAccess(TeamId teamId, string deviceId, string deviceName, bool throwOnError = false)
        {
            // Property names must match the document's $team_id, $request_owner_device_id and
            // $request_owner_device_name variables.
            var res = await Mutation<InvokeDeviceAccessResponse>(RmpSchema.Mutations.InvokeDeviceAccess, new
            {
                team_id = teamId,
                request_owner_device_id = deviceId,
                request_owner_device_name = deviceName
            }, throwOnError: throwOnError);
            return res?.Data.InvokeDeviceAccess;
        }
        
        /// <summary>
        /// The device goes in revoked_device_id; the result is the RmpUserDevices shape the
        /// mutation selects.
        /// </summary>
        public async Task<RmpUserDevices> RevokeDeviceAccess(TeamId teamId, string deviceId, bool throwOnError = false)
        {
            var res = await Mutation<RevokeDeviceAccessResponse>(RmpSchema.Mutations.RevokeDeviceAccess, new
            {
                team_id = teamId,
                revoked_device_id = deviceId
            }, throwOnError: throwOnError);
            return res?.Data.RevokeDeviceAccess;
        }
        
        /// <summary>
        /// Takes the same variables as RevokeDeviceAccess, but returns only the request owner's
        /// device name and id.
        /// </summary>
        public async Task<RmpRevokeDeviceRequest> RevokeDeviceRequest(TeamId teamId, string deviceId, bool throwOnError = false)
        {
            var res = await Mutation<RevokeDeviceRequestResponse>(RmpSchema.Mutations.RevokeDeviceRequest, new
            {
                team_id = teamId,
                revoked_device_id = deviceId
            }, throwOnError: throwOnError);
            return res?.Data.RevokeDeviceRequest;
        }
        
        /// <summary>
        /// No throwOnError value is passed, so the base default applies.
        /// </summary>
        public async Task<RmpTrialSubscription> StartS2TrialSubscriptions(TeamId teamId)
        {
            var res = await Mutation<StartS2TrialSubscriptionsResponse>(RmpSchema.Mutations.StartS2TrialSubscriptions, new { team_id = teamId });
            return res?.Data.StartS2TrialSubscriptions;
        }
        
        /// <summary>
        /// Subscribe receives a document with userId inserted in it; the callback unwraps
        /// OnChangedDeviceAccess before passing it on.
        /// </summary>
        public Task<bool> SubscribeToDeviceAccessChanges(UserId userId, Action<RmpUserDevices> onMessage)
        {
           return Subscribe<OnChangedDeviceAccessResponse>(RmpSchema.Subscriptions.OnChangedDeviceAccess(userId), response =>
            {
                onMessage(response.Data.OnChangedDeviceAccess);
            });
        }
        
        /// <summary>
        /// Both userId and deviceId are inserted, so one subscription covers one device.
        /// </summary>
        public Task<bool> SubscribeToRevokeDeviceRequests(UserId userId, string deviceId, Action<RmpRevokeDeviceRequest> onMessage)
        {
            return Subscribe<OnRevokeDeviceRequestResponse>(RmpSchema.Subscriptions.OnRevokeDeviceRequest(userId, deviceId), response =>
            {
                onMessage(response.Data.OnRevokeDeviceRequest);
            });
        }

        /// <summary>
        /// Rebuilds the same document from the same ids; different ids would name a different
        /// subscription.
        /// </summary>
        public void UnsubscribeToRevokeDeviceRequests(UserId userId, string deviceId)
        {
            Unsubscribe(RmpSchema.Subscriptions.OnRevokeDeviceRequest(userId, deviceId));
        }

        /// <summary>
        /// Needs the same userId that was passed to SubscribeToDeviceAccessChanges.
        /// </summary>
        public void UnsubscribeToDeviceAccessChanges(UserId userId)
        {
            Unsubscribe(RmpSchema.Subscriptions.OnChangedDeviceAccess(userId));
        }
    }
}
