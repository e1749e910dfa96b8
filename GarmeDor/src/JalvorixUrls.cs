/*
 * Builds the web and service URLs for each AuthEnvironment, and returns the per-environment
 * realtime ids that the API clients pass to their base class together with the matching endpoint.
 * Static methods look up a host label, domain, studio folder or platform folder in the private
 * dictionaries at the bottom and build a URL from it. Every URL then passes through Local, either
 * directly or through GetEnvironmentUrl, so a local backend set in settings can take the place of
 * the real host; the realtime ids do not pass through Local. The instance form stores one
 * environment so account and team page links need no argument. Lookups use the dictionary indexer,
 * so an enum value missing from a table throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using GarmeDor.models;
using GarmeDor.models.auth;
using Jalvorix.Configuration;

namespace GarmeDor
{
    public class JalvorixUrls
    {
        /// <summary>
        /// Set once in the constructor; every instance link method builds from it.
        /// </summary>
        private readonly AuthEnvironment _authEnvironment;

        /// <summary>
        /// Gives the shared service domain for the API and team CDN hosts, for example
        /// jalvorix-staging.example for Staging.
        /// </summary>
        private static string GetJalvorixDomain(AuthEnvironment authEnvironment) => s_envToDomainDict[authEnvironment];
        /// <summary>
        /// Used only by the three motion library CDN URLs.
        /// </summary>
        private static string GetMotionLibraryDomain(AuthEnvironment authEnvironment) => s_moLibEnvToDomainDict[authEnvironment];
        /// <summary>
        /// Gives the folder name in the studio CDN path; only MacOS and Windows have entries.
        /// </summary>
        private static string GetStudioPlatform(RmpUserPlatform platform) => s_userPlatformDict[platform];
        /// <summary>
        /// Gives the top folder of the studio CDN path, for example release for Production.
        /// </summary>
        private static string GetStudioEnv(AuthEnvironment env) => s_studioEnvDict[env];

        /// <summary>
        /// Instance shortcut that applies the environment fixed at construction.
        /// </summary>
        private string GetEnvironmentUrl() => GetEnvironmentUrl(_authEnvironment);
        
        public JalvorixUrls(AuthEnvironment authEnvironment)
        {
            _authEnvironment = authEnvironment;
        }

        public static string GetEnvironmentUrl(AuthEnvironment authEnvironment) => Local($"https://{s_environmentToUrlDictionary[authEnvironment]}.jalvorix.example");

        /// <summary>
        /// With the setting "Urls.LocalBackend" (for example http://127.0.0.1:5005) a URL goes to
        /// that server instead, its host's first label becoming the first path segment:
        /// https://rmp-gql.jalvorix.example/graphql gives http://127.0.0.1:5005/rmp-gql/graphql, and
        /// a wss:// URL gives ws://. Without the setting the URL is returned unchanged.
        /// </summary>
        internal static string Local(string url)
        {
            // Read on every call rather than cached here.
            var local = SettingsManager.Current.GetValue<string>("Urls.LocalBackend", null);
            if (string.IsNullOrEmpty(local)) return url;
            var rest = url.Substring(url.IndexOf("://") + 3);
            var server = url.StartsWith("wss:") ? "ws" + local.Substring(local.IndexOf(':')) : local;
            // Trailing slashes on the setting are dropped so no double slash appears. The segment
            // is the text before the first '.', and the path starts at the first '/', so dots
            // later in the path, as in version_manifest.json, are kept.
            return $"{server.TrimEnd('/')}/{rest.Split('.')[0]}{(rest.Contains('/') ? rest.Substring(rest.IndexOf('/')) : "")}";
        }
        
        public string GetCreateTeamUrl() => $"{GetEnvironmentUrl()}/en/teams/create";
        public string GetJalvorixIdUrl() => GetEnvironmentUrl() ?? "";
        public string GetJalvorixSettingsUrl() => $"{GetEnvironmentUrl()}/en/account/settings";
        public string GetTeamUrl(int teamIndex) => string.Format("{0}/en/teams/{1}/team-settings", GetEnvironmentUrl(), teamIndex);
        /// <summary>
        /// Same pattern as GetTeamUrl, but for the manage-plans page.
        /// </summary>
        public string GetTeamAdminDashboardUrl(int teamIndex) => string.Format("{0}/en/teams/{1}/manage-plans", GetEnvironmentUrl(), teamIndex);
        
        /// <summary>
        /// The path contains a space in "Jalvorix Studio"; for Production on Windows this gives
        /// ".../release/Jalvorix Studio/Win/version_manifest.json".
        /// </summary>
        public static string GetStudioVersionUrl(AuthEnvironment env, RmpUserPlatform platform) => Local($"https://cdn-studio.jalvorix.example/{GetStudioEnv(env)}/Jalvorix Studio/{GetStudioPlatform(platform)}/version_manifest.json");
        public static string GetRmpApiUrl(AuthEnvironment env) => Local($"https://rmp-gql.{GetJalvorixDomain(env)}/graphql");
        /// <summary>
        /// Endpoint for RmpPublicApi; only the -public host label differs.
        /// </summary>
        public static string GetPublicRmpApiUrl(AuthEnvironment env) => Local($"https://rmp-gql-public.{GetJalvorixDomain(env)}/graphql");
        public static string GetMlApiUrl(AuthEnvironment env) => Local($"https://rmp-ml-gql.{GetJalvorixDomain(env)}/graphql");
        public static string GetTeamApiUrl(AuthEnvironment env) => Local($"https://rmp-team-gql.{GetJalvorixDomain(env)}/graphql");
        /// <summary>
        /// Has no path, so Local maps it to the bare first-label segment.
        /// </summary>
        public static string GetTeamCdnUrl(AuthEnvironment env) => Local($"https://cdn-team.{GetJalvorixDomain(env)}");
        public static string GetMotionLibraryPublisherCdnUrl(AuthEnvironment env) => Local($"https://cdn-maya-org.{GetMotionLibraryDomain(env)}");
        public static string GetMotionLibraryThumbnailCdnUrl(AuthEnvironment env) => Local($"https://cdn-entities-thumb.{GetMotionLibraryDomain(env)}");
        public static string GetMotionLibraryPreviewCdnUrl(AuthEnvironment env) => Local($"https://cdn-entities-preview.{GetMotionLibraryDomain(env)}");
        
        /// <summary>
        /// Paired with GetRmpApiUrl in the RmpApi constructor. It is not passed through Local. Any
        /// enum value without a case throws NotImplementedException carrying the value's name.
        /// </summary>
        public static string GetRmpApiRealTimeId(AuthEnvironment env) => env switch
        {
            AuthEnvironment.Development => "YOUR_RMP_API_REALTIME_ID_DEVELOPMENT",
            AuthEnvironment.DevRelease => "YOUR_RMP_API_REALTIME_ID_DEVRELEASE",
            AuthEnvironment.Staging => "YOUR_RMP_API_REALTIME_ID_STAGING",
            AuthEnvironment.Production => "YOUR_RMP_API_REALTIME_ID_PRODUCTION",
            _ => throw new NotImplementedException(env.ToString())
        };

        /// <summary>
        /// Paired with GetPublicRmpApiUrl by RmpPublicApi; it has the same fallback exception.
        /// </summary>
        public static string GetRmpPublicApiRealTimeId(AuthEnvironment env) => env switch
        {
            AuthEnvironment.Development => "YOUR_RMP_PUBLIC_API_REALTIME_ID_DEVELOPMENT",
            AuthEnvironment.DevRelease => "YOUR_RMP_PUBLIC_API_REALTIME_ID_DEVRELEASE",
            AuthEnvironment.Staging => "YOUR_RMP_PUBLIC_API_REALTIME_ID_STAGING",
            AuthEnvironment.Production => "YOUR_RMP_PUBLIC_API_REALTIME_ID_PRODUCTION",
            _ => throw new NotImplementedException(env.ToString())
        };
        
        /// <summary>
        /// Team endpoint counterpart of the ids above, with the same fallback.
        /// </summary>
        public static string GetTeamApiRealTimeId(AuthEnvironment env) => env switch
        {
            AuthEnvironment.Development => "YOUR_TEAM_API_REALTIME_ID_DEVELOPMENT",
            AuthEnvironment.DevRelease => "YOUR_TEAM_API_REALTIME_ID_DEVRELEASE",
            AuthEnvironment.Staging => "YOUR_TEAM_API_REALTIME_ID_STAGING",
            AuthEnvironment.Production => "YOUR_TEAM_API_REALTIME_ID_PRODUCTION",
            _ => throw new NotImplementedException(env.ToString())
        };
        
        /// <summary>
        /// Motion library counterpart, with the same fallback.
        /// </summary>
        public static string GetMoLibApiRealTimeId(AuthEnvironment env) => env switch
        {
            AuthEnvironment.Development => "YOUR_MOLIB_API_REALTIME_ID_DEVELOPMENT",
            AuthEnvironment.DevRelease => "YOUR_MOLIB_API_REALTIME_ID_DEVRELEASE",
            AuthEnvironment.Staging => "YOUR_MOLIB_API_REALTIME_ID_STAGING",
            AuthEnvironment.Production => "YOUR_MOLIB_API_REALTIME_ID_PRODUCTION",
            _ => throw new NotImplementedException(env.ToString())
        };

        /// <summary>
        /// Host labels under jalvorix.example, read only by GetEnvironmentUrl.
        /// </summary>
        private static readonly Dictionary<AuthEnvironment, string> s_environmentToUrlDictionary = new Dictionary<AuthEnvironment, string>
        {
            {AuthEnvironment.Development, "dev-id"},
            {AuthEnvironment.DevRelease, "devrelease-id"},
            {AuthEnvironment.Staging, "stage-id"},
            {AuthEnvironment.Production, "id"}
        };
        
        /// <summary>
        /// Domains appended to the service host labels; it covers the same four environments as the
        /// realtime id switches.
        /// </summary>
        private static readonly Dictionary<AuthEnvironment, string> s_envToDomainDict = new Dictionary<AuthEnvironment, string>{
            {AuthEnvironment.Development, "jalvorix-dev.example"},
            {AuthEnvironment.DevRelease, "jalvorix-devrelease.example"},
            {AuthEnvironment.Staging, "jalvorix-staging.example"},
            {AuthEnvironment.Production, "jalvorix.example"},
        };
        
        /// <summary>
        /// Only DevRelease maps to a jalvorix domain here; the other environments use motion
        /// library domains.
        /// </summary>
        private static readonly Dictionary<AuthEnvironment, string> s_moLibEnvToDomainDict = new Dictionary<AuthEnvironment, string>{
            {AuthEnvironment.Development, "motionlibrary-dev.example"},
            {AuthEnvironment.DevRelease, "jalvorix-devrelease.example"},
            {AuthEnvironment.Staging, "motionlibrary-staging.example"},
            {AuthEnvironment.Production, "motionlibrary.example"},
        };

        /// <summary>
        /// Any other platform value throws KeyNotFoundException in GetStudioPlatform.
        /// </summary>
        private static readonly Dictionary<RmpUserPlatform, string> s_userPlatformDict = new Dictionary<RmpUserPlatform, string>
        {
            {RmpUserPlatform.MacOS, "Mac"},
            {RmpUserPlatform.Windows, "Win"}
        };

        /// <summary>
        /// Top folder names of the studio CDN path.
        /// </summary>
        private static readonly Dictionary<AuthEnvironment, string> s_studioEnvDict = new Dictionary<AuthEnvironment, string>
        {
            {AuthEnvironment.Development, "development"},
            {AuthEnvironment.DevRelease, "development-release"},
            {AuthEnvironment.Staging, "staging"},
            {AuthEnvironment.Production, "release"},
        };
    }
}
