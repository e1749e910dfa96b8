/*
 * Client for the public endpoint, which it calls with an environment-specific API key header. It
 * lists incidents and maintenances with an hour of in-memory lifetime, creates request tokens and
 * follows them over a subscription, and sends event batches and single tracking events. Each
 * method unwraps the root field of its response type, and gives null or false when no data comes
 * back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GraphQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using GarmeDor.models.responses;
using GarmeDor.schemas;
using Serilog;

namespace GarmeDor
{
    public class RmpPublicApi : AppSyncClient, IPublicApi
    {
        /// <summary>
        /// SetApiKeyHeader runs once here, with the key for env, after the base constructor has
        /// received the endpoint.
        /// </summary>
        public RmpPublicApi(ILogger logger, AuthEnvironment env = AuthEnvironment.Production, ResiliencePolicy policy = default) 
            : base(logger.ForContext<RmpPublicApi>(), 
                JalvorixUrls.GetPublicRmpApiUrl(env), 
                JalvorixUrls.GetRmpPublicApiRealTimeId(env),
                policy)
        {
            SetApiKeyHeader(GetApiKey(env));
        } 
        
        public RmpPublicApi(ILogger logger, AuthEnvironment env = AuthEnvironment.Production) 
            : this(logger, env, ResiliencePolicyProvider.GetSharedAppSyncPolicy()) { }

        public async Task<List<RmpIncident>> ListIncidents(bool throwOnError = false)
        {
            var res = await Query<ListIncidentsResponse>(RmpSchema.Queries.ListIncidents, lifetimeInMemory: TimeSpan.FromHours(1), throwOnError:throwOnError);
            // A missing result, Data or list each gives null.
            return res?.Data?.ListIncidents;
        }

        public async Task<List<RmpMaintenance>> ListMaintenances(bool throwOnError = false)
        {
            var res = await Query<ListMaintenancesResponse>(RmpSchema.Queries.ListMaintenances, lifetimeInMemory: TimeSpan.FromHours(1), throwOnError:throwOnError);
            return res?.Data?.ListMaintenances;
        }
        
        /// <summary>
        /// Returns null when no result or Data comes back.
        /// </summary>
        public async Task<RmpRequestTokenInfo> CreateRequestToken(string clientId)
        {
            var res = await Mutation<CreateRequestTokenResponse>(RmpSchema.Mutations.CreateRequestToken, new { client_id = clientId });
            return res?.Data?.CreateRequestToken;
        }

        public async Task<bool> TrackEvents(RmpBatchEventInput input)
        {
            // new { input } yields a variables object with one property named input, matching
            // $input in the document. A null result gives false.
            var res = await Mutation<TrackEventsResponse>(RmpSchema.Mutations.TrackEvents, new { input }, throwOnError: true);
            return res?.Data.TrackEvents ?? false;
        }

        public async Task<bool> TrackInMixpanelIL2CPP(RmpMixpanelInput input)
        {
            // Fills a blank id from the MAC helper; this changes the caller's input object.
            if (string.IsNullOrWhiteSpace(input.distinct_id)) 
                input.distinct_id = Entities.Connection.NetworkHelper.GetMostReliableMAC(null);
                
            // Only a null or empty value falls through to a random GUID, so a whitespace-only MAC
            // value would be kept.
            if (string.IsNullOrEmpty(input.distinct_id)) 
                input.distinct_id = Guid.NewGuid().ToString();
            
            // Variables are built as a JObject under input, holding exactly the four fields of
            // RmpMixpanelInput.
            var body = new JObject { ["input"] = new JObject() };
            body["input"]["distinct_id"] = input.distinct_id;
            body["input"]["client_id"] = input.client_id;
            body["input"]["event_name"] = input.event_name;
            // event_properties is a string, so it is sent as a JSON string value, not a nested
            // object.
            body["input"]["event_properties"] = input.event_properties;
            var res = await Mutation<TrackInMixpanelResponse>(RmpSchema.Mutations.TrackInMixpanel, body);
            // Gives false when the call returns no result or no Data.
            return res?.Data?.TrackInMixpanel ?? false;
        }

        /// <summary>
        /// The request id is inserted into the document; UnsubscribeToTokenChange needs the same
        /// id.
        /// </summary>
        public Task<bool> SubscribeToTokenChange(string requestId, Action<RmpRequestTokenInfo> handler)
        {
            return Subscribe<OnTokenChangeResponse>(RmpSchema.Subscriptions.OnTokenChange(requestId), response =>
            {
                handler(response.Data.OnTokenChange);
            });
        }

        public void UnsubscribeToTokenChange(string requestId)
        {
            Unsubscribe(RmpSchema.Subscriptions.OnTokenChange(requestId));
        }

        /// <summary>
        /// Takes no arguments, so every call builds identical document text.
        /// </summary>
        public Task<bool> SubscribeToIncidentEvents(Action<RmpIncident> handler)
        {
            return Subscribe<OnIncidentEventsResponse>(RmpSchema.Subscriptions.OnIncidentEvents(), response =>
            {
                handler(response.Data.OnIncidentEvents);
            });
        }

        public void UnsubscribeToIncidentEvents()
        {
            Unsubscribe(RmpSchema.Subscriptions.OnIncidentEvents());
        }

        /// <summary>
        /// Same pattern as the incident subscription, for maintenance events.
        /// </summary>
        public Task<bool> SubscribeToMaintenanceEvents(Action<RmpMaintenance> handler)
        {
            return Subscribe<OnMaintenanceEventsResponse>(RmpSchema.Subscriptions.OnMaintenanceEvents(), response =>
            {
                handler(response.Data.OnMaintenanceEvents);
            });
        }

        /// <summary>
        /// Each environment has its own key, produced by Authentication.Trans from a fixed string
        /// and offset. Other values throw NotSupportedException, which then surfaces from the
        /// constructor.
        /// </summary>
        private string GetApiKey(AuthEnvironment env)
        {
            return env switch
            {
                AuthEnvironment.Development => Authentication.Trans("ƉƆŗŒƔŘƓƓƏƘƏśŜƗƍƛƇƋƍƒƛƋśƟƐƗƘƛƝƖ", -293),
                AuthEnvironment.DevRelease => Authentication.Trans("ήΫͼͷ\u0380τ\u0380;ηͿάβήμέζθΫςλοηοͼηθέ\u0380ρο", -842),
                AuthEnvironment.Staging => Authentication.Trans("ɫɨȹȴȼɴɾɷɩɰɫɭɯɭɩɽɻɮȼɯȻȽȾɬɳɳɳʁɲɸ", -519),
                AuthEnvironment.Production => Authentication.Trans("ɇɄȕȐɓɄȚɗɏɐɓɑəɅɆɓɇɋɈȚɏȗșɔȖɈɒɇəɘ", -483),
                _ => throw new NotSupportedException()
            };
        }
    }
}
