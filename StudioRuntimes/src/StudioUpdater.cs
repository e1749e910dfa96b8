/*
 * Checks a remote version manifest for a newer studio build, downloads its installer to the temp
 * folder and launches it. The constructor builds one base URL from settings, environment and
 * platform. GetVersionInfoAsync reads the manifest under that URL and records its latest entry,
 * and NewVersionAvailable compares that entry with the running version. DownloadInstallerAsync
 * fetches the installer named after a version, reusing a cached file only when its MD5 matches the
 * manifest, and StartInstallation runs it. Network calls go through an injectable client, which is
 * disposed only if the updater created it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EntityMathematics;
using Flurl.Http;
using Newtonsoft.Json;
using Jalvorix.Configuration;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.auth;
using CliWrap;

namespace StudioRuntimes
{
	public class StudioUpdater : IDisposable
	{
		/// <summary>
		/// Covers the two HTTP calls the updater makes, so a caller can pass in its own client, for
		/// example in tests.
		/// </summary>
		public interface INetworkClient : IDisposable
		{
			Task<string> GetStringAsync(string url);
			Task<HttpResponseMessage> GetAsync(string url, HttpCompletionOption completionOption, CancellationToken token = default);
		}

		/// <summary>
		/// Default client built on Flurl's string extension methods; its Dispose has nothing to
		/// release.
		/// </summary>
		private sealed class DefaultNetworkClient : INetworkClient
        {
            private readonly HttpClient _httpClient;

            public void Dispose()
            {
            }

            public Task<string> GetStringAsync(string url)
            {
                return url.GetStringAsync();
            }

            public async Task<HttpResponseMessage> GetAsync(string url, HttpCompletionOption completionOption, CancellationToken token = default)
            {
                // The completion option is passed through so that a caller can return after the
                // headers arrive and stream the body.
                IFlurlResponse result = await url.GetAsync(token, completionOption);
                return result.ResponseMessage;
            }
        }

		private const string APPLICATION_NAME = "Jalvorix Studio";
		private const string VERSION_MANIFEST_FILE = "version_manifest_v2.json";
		private const string BASE_STUDIO_URL = "https://cdn-studio.example";
		
		public readonly Version StudioCurrentVersion;
		public IVersionInfo LatestVersionInfo { get; private set; }
		/// <summary>
		/// Stays false until GetVersionInfoAsync stores a manifest entry; a manifest with no usable
		/// latest entry leaves the stored value as it was.
		/// </summary>
		public bool NewVersionAvailable => LatestVersionInfo != null && LatestVersionInfo.Version > StudioCurrentVersion;
		
		private readonly RmpUserPlatform _platform;
		private readonly INetworkClient _networkClient;

		private readonly bool _skipDownloadIfFileExists;
		private readonly string _baseUrl;
		/// <summary>
		/// True only when the constructor made the client itself, so Dispose never releases a
		/// client the caller still owns.
		/// </summary>
		private readonly bool _networkClientOwned;
		private readonly string _shortEnvName;

		public StudioUpdater(ISettings settings, Version studioCurrentVersion, RmpUserPlatform platform, AuthEnvironment environment, INetworkClient networkClient = null)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));
			StudioCurrentVersion = studioCurrentVersion ?? throw new ArgumentNullException(nameof(studioCurrentVersion));
			
			_networkClientOwned = networkClient == null;
			_networkClient = networkClient ?? new DefaultNetworkClient();
			_platform = platform;
			
			_skipDownloadIfFileExists = settings.GetValue("StudioUpdater:SkipDownloadIfFileExists", true);
			// Settings can override the environment segment and the base URL.
			// GetEnvironmentSegment is evaluated as the default even when the setting exists, so
			// an unmapped environment throws here anyway.
			var environmentSegment = settings.GetValue("StudioUpdater:EnvironmentSegment", GetEnvironmentSegment(environment));
			var platformSegment = GetStudioPlatformSegment(_platform);
			// With default settings in Staging on Windows, this gives
			// BASE_STUDIO_URL/staging/Jalvorix Studio/Win, with the space in the application name
			// kept in the path.
			_baseUrl = $"{settings.GetValue("StudioUpdater:BaseUrl", BASE_STUDIO_URL)}/{environmentSegment}/{APPLICATION_NAME}/{platformSegment}";
			_shortEnvName = GetEnvironmentShortName(environment);
		}

		public void Dispose()
		{
			if (_networkClientOwned)
			{
				_networkClient.Dispose();
			}
		}

		public async Task<IVersionInfo> GetVersionInfoAsync()
		{
			var versionManifestUrl = $"{_baseUrl}/{VERSION_MANIFEST_FILE}";
            var json = await _networkClient.GetStringAsync(versionManifestUrl);
			var versionManifest = JsonConvert.DeserializeObject<VersionManifest>(json);
			// Finds the entry whose version equals latestVersion. SingleOrDefault throws if two
			// entries match, and a missing version list gives null.
			var latestVersionManifest = versionManifest.GetLatestVersionManifest();
			
			// Returns the shared empty NoVersion object and doesn't touch LatestVersionInfo, so
			// any earlier result stays in place.
			if (latestVersionManifest?.Version == null)
				return VersionInfo.NoVersion;

			LatestVersionInfo = new VersionInfo(latestVersionManifest);
			
			return LatestVersionInfo;
		}

		public async Task<string> DownloadInstallerAsync(IVersionInfo versionInfo, IProgress<DownloadProgress> progress = null, CancellationToken token = default)
		{
			// Production's empty short name leaves a single space. For version 1.2.3 on Windows
			// this gives "Jalvorix Studio v1.2.3.exe" in Production and "Jalvorix Studio Staging
			// v1.2.3.exe" in Staging.
			var versionPrefix = string.IsNullOrWhiteSpace(_shortEnvName) ? " " : $" {_shortEnvName} ";
			var installerFilename = GetFileName($"{APPLICATION_NAME}{versionPrefix}v{versionInfo.Version}");

			var installerDownloadPath = Path.Combine(Path.GetTempPath(), installerFilename);
			// An existing file is reused only if the manifest gives a checksum, the file's MD5
			// matches it and the skip setting is on. In every other case the file is deleted and
			// downloaded again.
			if (File.Exists(installerDownloadPath))
			{
				var checksum = versionInfo.Checksum;
				var hasValidChecksum = !string.IsNullOrWhiteSpace(checksum) && HasValidChecksum(installerDownloadPath, checksum);
				if (hasValidChecksum && _skipDownloadIfFileExists)
					return installerDownloadPath;
					
				File.Delete(installerDownloadPath);
			}
			
			await DownloadFileAsync(versionInfo.DownloadUrl, installerDownloadPath, progress, token);
            // The fresh file is checked only if a checksum is given, so an empty checksum accepts
            // any content. A file that fails stays on disk, and the next call finds it invalid and
            // deletes it.
            if (!string.IsNullOrWhiteSpace(versionInfo.Checksum) && !HasValidChecksum(installerDownloadPath, versionInfo.Checksum))
				throw new Exception("Checksum verification failed");

			return installerDownloadPath;
		}

		private string GetFileName(string filenamePrefix)
		{
			return _platform switch
			{
				RmpUserPlatform.Windows => $"{filenamePrefix}.exe",
				RmpUserPlatform.MacOS => $"{filenamePrefix}.pkg",
				_ => throw new NotSupportedException($"Platform: {_platform} not supported")
			};
		}

		private async Task DownloadFileAsync(string url, string destinationPath, IProgress<DownloadProgress> progress, CancellationToken token = default)
		{
			// File.Create truncates any file already at the path. The stream is closed before the
			// caller computes the checksum over the file.
			await using(FileStream fileStream = File.Create(destinationPath))
            {
				await DownloadDataAsync(url, fileStream, progress, token);
            }
		}

		private static bool HasValidChecksum(string path, string checksum)
		{
			if (string.IsNullOrWhiteSpace(path))
				throw new ArgumentNullException(nameof(path));
			if (string.IsNullOrWhiteSpace(checksum))
				throw new ArgumentNullException(nameof(checksum));
			// Exact string equality, so the manifest checksum must be in the same text form,
			// including letter case, that HashComputer.ComputeMD5String produces.
			return HashComputer.ComputeMD5String(path) == checksum;
		}

		// I do not return a task here that can be awaited; the installer is started and left running.
		public void StartInstallation(string installerPath)
		{
			// Windows runs the installer executable directly, while macOS hands the package to the
			// open command.
			switch (_platform)
			{
				case RmpUserPlatform.Windows:
                    CliWrap.Cli.Wrap(installerPath).ExecuteAsync();
                    break;
				case RmpUserPlatform.MacOS:
                    Cli.Wrap("open").WithArguments(new[] { installerPath }).ExecuteAsync();
					break;
				default:
					throw new NotSupportedException($"Installation is not supported on {_platform}.");
			}
		}

		private static async Task CopyToAsync(Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, CancellationToken cancellationToken = default)
		{
			if (bufferSize < 0) 
				throw new ArgumentOutOfRangeException(nameof(bufferSize));
			if (source == null) 
				throw new ArgumentNullException(nameof(source));
			if (!source.CanRead) 
				throw new InvalidOperationException("'source' is not readable.");
			if (destination == null) 
				throw new ArgumentNullException(nameof(destination));
			if (!destination.CanWrite) 
				throw new InvalidOperationException("'destination' is not writable.");

			var buffer = new byte[bufferSize];
			long totalBytesRead = 0;
			int bytesRead;
			// Reads until the source returns 0 bytes and reports the running total after each
			// write. With the 81920-byte buffer used below and full reads, a 200000-byte body
			// reports 81920, 163840 and 200000.
			while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
			{
				await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
				totalBytesRead += bytesRead;
				progress?.Report(totalBytesRead);
			}
		}

		private async Task DownloadDataAsync(string requestUrl, Stream destination, IProgress<DownloadProgress> progress = null, CancellationToken cancellationToken = default)
		{
			// ResponseHeadersRead returns once the headers arrive, so the body streams into the
			// file instead of being buffered in memory. A non-success status throws before
			// anything is written.
			using var response = await _networkClient.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            
			// Ensure we received the data
			response.EnsureSuccessStatusCode();
            
			// Get total bytes
			long? contentLength = response.Content.Headers.ContentLength;

			// ContentLength is null when the server sends no length, and that null is passed
			// unchanged as TotalLength in every progress report.
			await using Stream download = await response.Content.ReadAsStreamAsync();
			// Ignore progress reporting when not required
			if (progress == null)
            {
				await download.CopyToAsync(destination, cancellationToken);
				return;
            }

			// Report bytes downloaded together with the total length
			var progressWrapper = new Progress<long>(bytesRead => progress.Report(new DownloadProgress{ BytesRead = bytesRead, TotalLength = contentLength }));

			// Copy while reporting progress
			await CopyToAsync(download, destination, 81920, progressWrapper, cancellationToken);
		}

		#region Version Info

		private static string GetEnvironmentShortName(AuthEnvironment authEnvironment)
		{
			return authEnvironment switch
			{
				AuthEnvironment.Test => "Dev",
				AuthEnvironment.TestPreview => "DevRelease",
				AuthEnvironment.Staging => "Staging",
				AuthEnvironment.Production => "",
				_ => throw new ArgumentOutOfRangeException(nameof(authEnvironment), authEnvironment, null)
			};
		}

		/// <summary>
		/// Maps each environment to its path segment in the base URL; any other value throws.
		/// </summary>
		private static string GetEnvironmentSegment(AuthEnvironment authEnvironment)
		{
			return authEnvironment switch
			{
				AuthEnvironment.Test => "development",
				AuthEnvironment.TestPreview => "development-release",
				AuthEnvironment.Staging => "staging",
				AuthEnvironment.Production => "release",
				_ => throw new ArgumentOutOfRangeException(nameof(authEnvironment), authEnvironment, null)
			};
		}

		/// <summary>
		/// Runs in the constructor, so an unsupported platform fails there with
		/// ArgumentOutOfRangeException, before GetFileName's NotSupportedException could be
		/// reached.
		/// </summary>
		private static string GetStudioPlatformSegment(RmpUserPlatform platform)
		{
			return platform switch
			{
				RmpUserPlatform.Windows => "Win",
				RmpUserPlatform.MacOS => "Mac",
				_ => throw new ArgumentOutOfRangeException(nameof(platform), platform, null)
			};
		}

		/// <summary>
		/// Release channel of a manifest entry, read from the entry's type field; nothing in this
		/// class uses it to choose a version.
		/// </summary>
		internal enum ApplicationVersionType
		{
			Alpha = 0,
			Beta = 1,
			Release = 2,
		}
		
		/// <summary>
		/// Read-only view of one manifest entry, exposing the changelog and installer URL as
		/// ReleaseNotesUrl and DownloadUrl.
		/// </summary>
		private sealed class VersionInfo : IVersionInfo
        {
			/// <summary>
			/// Empty result with version 0.0, empty strings and the default update type, shared by
			/// every call that finds no latest entry.
			/// </summary>
			public static readonly VersionInfo NoVersion = new ();
			
			public Version Version { get; 	} = new ();
			public UpdateType UpdateType { get; }
			public string Title { get; } = string.Empty;
			public string Description { get; } = string.Empty;
			public string ImageUrl { get; } = string.Empty;
			public string ReleaseNotesUrl { get; } = string.Empty;
			public string DownloadUrl { get; } = string.Empty;
			public string Checksum { get; } = string.Empty;
			
			public VersionInfo(ApplicationVersionManifest manifest)
            {
				UpdateType = manifest.UpdateType;
				Version = manifest.Version;
				Title = manifest.Title;
				Description = manifest.Description;
				ImageUrl = manifest.ImageUrl;
				ReleaseNotesUrl = manifest.Changelog;
				DownloadUrl = manifest.InstallerUrl;
				Checksum = manifest.InstallerChecksum;
            }

			private VersionInfo()
            {
            }
        }
		
		/// <summary>
		/// Shape of the JSON manifest; latestVersion decides which entry of allAvailableVersions is
		/// offered.
		/// </summary>
		internal class VersionManifest
		{
			[JsonProperty("latestVersion")]
			public Version LatestVersion { get; set; }
				
			[JsonProperty("minimumAvailableVersion")]
			public Version MinimumAvailableVersion { get; set; }
				
			[JsonProperty("allAvailableVersions")]
			public List<ApplicationVersionManifest> AvailableVersions { get; set; }

			/// <summary>
			/// Version equality is by value and counts every component, so an entry for 1.2.3
			/// matches a latestVersion of 1.2.3 but not 1.2.3.0.
			/// </summary>
			public ApplicationVersionManifest GetLatestVersionManifest() => AvailableVersions?.SingleOrDefault(x => x.Version == LatestVersion);
			public ApplicationVersionManifest GetVersionManifest(Version version) => AvailableVersions?.SingleOrDefault(x => x.Version == version);
		}

		/// <summary>
		/// One entry in the manifest's version list; artifact_url is deserialized but nothing here
		/// reads it.
		/// </summary>
		internal class ApplicationVersionManifest
		{
			[JsonProperty("version")]
			public Version Version { get; set; }
			
			[JsonProperty("type")]
			public ApplicationVersionType ReleaseType { get; set; }
			
			[JsonProperty("update_type")]
			public UpdateType UpdateType { get; set; }
			
			[JsonProperty("title")]
			public string Title { get; set; }
			
			[JsonProperty("description")]
			public string Description { get; set; }
			
			[JsonProperty("image_url")]
			public string ImageUrl { get; set; }
			
			[JsonProperty("changelog")]
			public string Changelog { get; set; }
			
			[JsonProperty("artifact_url")]
			public string ArtifactUrl { get; set; }
			
			[JsonProperty("installer_url")]
			public string InstallerUrl { get; set; }

			[JsonProperty("installer_checksum")]
			public string InstallerChecksum { get; set; }
		}
        #endregion Version Info
    }
}
