/*
 * Holds the GraphQL text for every query, mutation and subscription the two clients send. Queries
 * and mutations are fixed strings that take values through declared $variables, so the anonymous
 * objects in RmpApi and RmpPublicApi must use the same names. Subscriptions are methods that
 * insert ids straight into the text, and the resulting string is what both Subscribe and
 * Unsubscribe receive. The selections decide which model fields the server returns; a model field
 * missing from a selection receives no value.
 */
using System;
using System.Reactive;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.schemas
{
    /// <summary>
    /// GraphQL documents sent by the clients, as written.
    /// </summary>
    public static class RmpSchema
    {
        public static class Queries
        {
            /// <summary>
            /// Takes no variables; license_tiers is requested alongside team_id and name.
            /// </summary>
            public static string ListMyTeamsWithLicenses => @"query ListMyTeamsWithLicenses {ListMyTeamsWithLicenses{team_id name license_tiers}}";
            /// <summary>
            /// Does not select seats_in_subscription, although RmpTeamLicense declares it.
            /// </summary>
            public static string GetTeamLicense => @"query GetTeamLicense($team_id:ID!){GetTeamLicense(team_id:$team_id){tier number_of_users number_of_active_devices invitation_tokens}}";
            /// <summary>
            /// Users come nested under a users field, which is why the response unwraps through
            /// RmpUsers.
            /// </summary>
            public static string GetTeamDetails => @"query GetTeamDetails($team_id:ID!){GetTeamDetails(team_id:$team_id){users{id email role_id status}}}";
            /// <summary>
            /// This devices selection appears verbatim in the device mutations and in
            /// OnChangedDeviceAccess; keep all of them in step when changing it.
            /// </summary>
            public static string ListUserDevices => @"query ListUserDevices($team_id:ID!){ListUserDevices(team_id:$team_id){user_id status devices{access_status is_online device_id device_name platform last_seen_at}}}";
            /// <summary>
            /// Both trial queries return a bare list, so they have no selection set.
            /// </summary>
            public static string GetUsedTrials => @"query GetUsedTrials{GetUsedTrials}";
            public static string GetUsedTeamTrials => @"query GetUsedTeamTrials($team_id:ID!){GetUsedTeamTrials(team_id:$team_id)}";
            /// <summary>
            /// The field list matches RmpIncident, and OnIncidentEvents repeats it.
            /// </summary>
            public static string ListIncidents => @"query ListIncidents{ListIncidents{operation_status components{component_name component_status component_id}name status id impact affected_components shortlink created_at modified_at last_update}}";
            /// <summary>
            /// Adds the scheduling fields and duration to the incident field list.
            /// </summary>
            public static string ListMaintenances => @"query ListMaintenances{ListMaintenances{operation_status components{component_name component_status component_id}name status id impact affected_components shortlink created_at modified_at last_update scheduled_for scheduled_until duration}}";
        }
        
        public static class Mutations
        {
            /// <summary>
            /// Declares three required variables, all supplied by InvokeDeviceAccess.
            /// </summary>
            public static string InvokeDeviceAccess => @"mutation InvokeDeviceAccess($team_id:ID!,$request_owner_device_id:ID!,$request_owner_device_name:String!){InvokeDeviceAccess(team_id:$team_id,request_owner_device_id:$request_owner_device_id,request_owner_device_name:$request_owner_device_name){user_id status devices{access_status is_online device_id device_name platform last_seen_at}}}";
            public static string RevokeDeviceAccess => @"mutation RevokeDeviceAccess($team_id:ID!,$revoked_device_id:ID!){RevokeDeviceAccess(team_id:$team_id,revoked_device_id:$revoked_device_id){user_id status devices{access_status is_online device_id device_name platform last_seen_at}}}";
            /// <summary>
            /// Selects only the request owner's device name and id.
            /// </summary>
            public static string RevokeDeviceRequest => @"mutation RevokeDeviceRequest($team_id:ID!,$revoked_device_id:ID!){RevokeDeviceRequest(team_id:$team_id,revoked_device_id:$revoked_device_id){request_owner_device_name request_owner_device_id}}";
            /// <summary>
            /// Asks only for plan_id of each subscription, which RmpTrialSubscription holds as
            /// untyped objects.
            /// </summary>
            public static string StartS2TrialSubscriptions => @"mutation StartS2TrialSubscriptions($team_id:ID!){StartS2TrialSubscriptions(team_id:$team_id){subscriptions{plan_id}}}";
            public static string CreateRequestToken => @"mutation CreateRequestToken($client_id:ID!){CreateRequestToken(client_id:$client_id){request_id client_id client_token request_status}}";
            /// <summary>
            /// Returns a scalar, so it has no selection set; $input carries the whole batch.
            /// </summary>
            public static string TrackEvents => @"mutation TrackEvents($input:BatchEventTrackingInput!){TrackEvents(input:$input)}";
            /// <summary>
            /// Also a scalar result; the input is the JObject built in TrackInMixpanelIL2CPP.
            /// </summary>
            public static string TrackInMixpanel => @"mutation TrackInMixpanel($input:Tracking_InMixpanelInput!){TrackInMixpanel(input:$input)}";
        }
        
        public static class Subscriptions
        {
            /// <summary>
            /// userId is inserted between quotes, and the resulting text goes unchanged to
            /// Subscribe and Unsubscribe.
            /// </summary>
            public static string OnChangedDeviceAccess(UserId userId) => @"subscription OnChangedDeviceAccess{OnChangedDeviceAccess(user_id:""" + userId + @"""){user_id status devices{access_status is_online device_id device_name platform last_seen_at}}}";
            /// <summary>
            /// Two ids are inserted, so each device gets its own document text.
            /// </summary>
            public static string OnRevokeDeviceRequest(UserId userId, string deviceId) => @"subscription OnRevokeDeviceRequest{OnRevokeDeviceRequest(user_id:""" + userId + @""",revoked_device_id:""" + deviceId + @"""){user_id team_id request_owner_device_id request_owner_device_name revoked_user_id revoked_device_id}}";
            public static string OnIncidentEvents()=>  @"subscription OnIncidentEvents{OnIncidentEvents{operation_status components{component_name component_status component_id}name status id impact affected_components shortlink created_at modified_at last_update}}";                
            /// <summary>
            /// Unlike ListMaintenances, this does not select duration.
            /// </summary>
            public static string OnMaintenanceEvents()=>  @"subscription OnMaintenanceEvents{OnMaintenanceEvents{operation_status components{component_name component_status component_id}name status id impact affected_components shortlink created_at modified_at last_update scheduled_for scheduled_until}}";
            /// <summary>
            /// requestId is inserted between quotes; UnsubscribeToTokenChange rebuilds this same
            /// text.
            /// </summary>
            public static string OnTokenChange(string requestId) => @"subscription OnTokenChange{OnTokenChange(request_id:""" + requestId + @"""){request_id client_id client_token request_status}}";
        }
    }
}
