/*
 * Fetches the studio version manifest for an environment and platform in one request and
 * deserializes it, with a shortcut that returns just the latest version. Any failure during the
 * fetch or the parse is rethrown as a StudioVersionException tagged as an HTTP, JSON or unknown
 * error, with the tag written into the message text.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Flurl.Http;
using Newtonsoft.Json;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.auth;

namespace StudioRuntimes
{
	public static class StudioVersion
	{
		public static async Task<Version> GetLatestVersion(AuthEnvironment env, RmpUserPlatform platform)
		{
			StudioVersionManifest manifest = await GetStudioVersionManifest(env, platform);
			return manifest.LatestVersion;
		}

		public static async Task<StudioVersionManifest> GetStudioVersionManifest(AuthEnvironment env, RmpUserPlatform platform)
		{
			string url = JalvorixUrls.GetStudioVersionUrl(env, platform);
			try
			{
				string responseString = await url.GetStringAsync(completionOption: HttpCompletionOption.ResponseContentRead);
				return JsonConvert.DeserializeObject<StudioVersionManifest>(responseString);
			}
			catch (FlurlHttpException e)
			{
				throw new StudioVersionException(StudioVersionExceptionType.HttpError, e.Message);
			}
			catch (JsonException e2)
			{
				throw new StudioVersionException(StudioVersionExceptionType.JsonError, e2.Message);
			}
			catch (Exception e3)
			{
				throw new StudioVersionException(StudioVersionExceptionType.UnknownError, e3.Message);
			}
		}
	}

	public struct StudioVersionManifest
	{
		[JsonProperty("latestVersion")]
		public Version LatestVersion { get; set; }

		[JsonProperty("minimumAvailableVersion")]
		public Version MinimumAvailableVersion { get; set; }

		[JsonProperty("allAvailableVersions")]
		public StudioVersionDefinition[] AllAvailableVersions { get; set; }
	}

	public struct StudioVersionDefinition
	{
		[JsonProperty("version")]
		public Version Version { get; set; }

		[JsonProperty("type")]
		public int Type { get; set; }

		[JsonProperty("changelog")]
		public string Changelog { get; set; }
	}

	public class StudioVersionException : Exception
	{
		/// <summary>
		/// Only the message carries the type, as "JsonError: ...", and the caught exception isn't
		/// attached as an inner exception.
		/// </summary>
		public StudioVersionException(StudioVersionExceptionType type, string message)
			: base($"{type}: {message}")
		{
		}
	}
}
