using System;
using System.Reactive;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.schemas
{
    /// <summary>
    /// GraphQL documents sent by the clients, each passed through Authentication.Trans with its own
    /// numeric argument.
    /// </summary>
    public static class RmpSchema
    {
        /// <summary>
        /// These strings also serve as cache keys, so changing one invalidates existing cached
        /// entries for it.
        /// </summary>
        public static class Queries
        {
            public static string ListMyTeamsWithLicenses => Authentication.Trans(@"query ListMyTeamsWithLicenses {ListMyTeamsWithLicenses{team_id name license_tiers}}", 116);
            /// <summary>
            /// The requested fields must match the RmpTeamLicense field names for deserialisation
            /// to fill them.
            /// </summary>
            public static string GetTeamLicense => Authentication.Trans(@"query GetTeamLicense($team_id:ID!){GetTeamLicense(team_id:$team_id){tier number_of_users number_of_active_devices invitation_tokens}}", -27);
            public static string GetTeamDetails => Authentication.Trans(@"query GetTeamDetails($team_id:ID!){GetTeamDetails(team_id:$team_id){users{id email role_id status}}}", -27);
            public static string ListUserDevices => Authentication.Trans(@"query ListUserDevices($team_id:ID!){ListUserDevices(team_id:$team_id){user_id status devices{access_status is_online device_id device_name platform last_seen_at}}}", -419);
            public static string GetUsedTrials => Authentication.Trans(@"query GetUsedTrials{GetUsedTrials}", -62);
            public static string GetUsedTeamTrials => Authentication.Trans(@"query GetUsedTeamTrials($team_id:ID!){GetUsedTeamTrials(team_id:$team_id)}", -27);
            public static string ListIncidents => Authentication.Trans(@"query ListIncidents{ListIncidents{operation_status components{component_name component_status component_id}name status id impact affected_components shortlink created_at modified_at last_update}}", -47);
            public static string ListMaintenances => Authentication.Trans(@"query ListMaintenances{ListMaintenances{operation_status components{component_name component_status component_id}name status id impact affected_components shortlink created_at modified_at last_update scheduled_for scheduled_until duration}}", 99);
        }
        
        public static class Mutations
        {
            /// <summary>
            /// Variable names here must match the anonymous object members passed by
            /// RmpApi.InvokeDeviceAccess.
            /// </summary>
            public static string InvokeDeviceAccess => Authentication.Trans(@"mutation InvokeDeviceAccess($team_id:ID!,$request_owner_device_id:ID!,$request_owner_device_name:String!){InvokeDeviceAccess(team_id:$team_id,request_owner_device_id:$request_owner_device_id,request_owner_device_name:$request_owner_device_name){user_id status devices{access_status is_online device_id device_name platform last_seen_at}}}", 219);
            public static string RevokeDeviceAccess => Authentication.Trans(@"mutation RevokeDeviceAccess($team_id:ID!,$revoked_device_id:ID!){RevokeDeviceAccess(team_id:$team_id,revoked_device_id:$revoked_device_id){user_id status devices{access_status is_online device_id device_name platform last_seen_at}}}", -27);
            public static string RevokeDeviceRequest => Authentication.Trans(@"mutation RevokeDeviceRequest($team_id:ID!,$revoked_device_id:ID!){RevokeDeviceRequest(team_id:$team_id,revoked_device_id:$revoked_device_id){request_owner_device_name request_owner_device_id}}", -27);
            public static string StartS2TrialSubscriptions => Authentication.Trans(@"mutation StartS2TrialSubscriptions($team_id:ID!){StartS2TrialSubscriptions(team_id:$team_id){subscriptions{plan_id}}}", -27);
            public static string CreateRequestToken => Authentication.Trans(@"mutation CreateRequestToken($client_id:ID!){CreateRequestToken(client_id:$client_id){request_id client_id client_token request_status}}", -71);
            public static string TrackEvents => Authentication.Trans(@"mutation TrackEvents($input:BatchEventTrackingInput!){TrackEvents(input:$input)}", -19);
            /// <summary>
            /// The body built in TrackInMixpanelIL2CPP must have the shape of
            /// Tracking_InMixpanelInput.
            /// </summary>
            public static string TrackInMixpanel => Authentication.Trans(@"mutation TrackInMixpanel($input:Tracking_InMixpanelInput!){TrackInMixpanel(input:$input)}", -19);
        }
        
        /// <summary>
        /// Subscriptions embed their arguments directly in the text, so unsubscribing needs the
        /// same arguments to rebuild an identical string.
        /// </summary>
        public static class Subscriptions
        {
            /// <summary>
            /// The user id is inserted between quotes without escaping, so it must not contain a
            /// double quote.
            /// </summary>
            public static string OnChangedDeviceAccess(UserId userId) => Authentication.Trans(@"subscription OnChangedDeviceAccess{OnChangedDeviceAccess(user_id:""", 99) + userId + Authentication.Trans(@"""){user_id status devices{access_status is_online device_id device_name platform last_seen_at}}}", -163);
            /// <summary>
            /// Both ids are inserted unescaped; a double quote in either would break the document.
            /// </summary>
            public static string OnRevokeDeviceRequest(UserId userId, string deviceId) => Authentication.Trans(@"subscription OnRevokeDeviceRequest{OnRevokeDeviceRequest(user_id:""", 122) + userId + Authentication.Trans(@""",revoked_device_id:""", 120) + deviceId + Authentication.Trans(@"""){user_id team_id request_owner_device_id request_owner_device_name revoked_user_id revoked_device_id}}", -27);
            public static string OnIncidentEvents()=>  Authentication.Trans(@"subscription OnIncidentEvents{OnIncidentEvents{operation_status components{component_name component_status component_id}name status id impact affected_components shortlink created_at modified_at last_update}}", -163);                
            public static string OnMaintenanceEvents()=>  Authentication.Trans(@"subscription OnMaintenanceEvents{OnMaintenanceEvents{operation_status components{component_name component_status component_id}name status id impact affected_components shortlink created_at modified_at last_update scheduled_for scheduled_until}}", -163);
            /// <summary>
            /// The request id is inserted unescaped between quotes.
            /// </summary>
            public static string OnTokenChange(string requestId) => Authentication.Trans(@"subscription OnTokenChange{OnTokenChange(request_id:""", 109) + requestId + Authentication.Trans(@"""){request_id client_id client_token request_status}}", 116);
        }
    }
}
