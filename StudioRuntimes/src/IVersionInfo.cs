using System;

namespace StudioRuntimes
{
	/// <summary>
	/// A released version from the update manifest.
	/// </summary>
	public interface IVersionInfo
	{
		Version Version { get; }
		UpdateType UpdateType { get; }
		string Title { get; }
		string Description { get; }
		string ImageUrl { get; }
		string ReleaseNotesUrl { get; }
		string DownloadUrl { get; }
		string Checksum { get; }
	}
}
