/*
 * Loads a team's promo tiles into an observable list and downloads promo-tile and release-info
 * images. Loading starts from a built-in fallback tile and uses server results only when
 * connectivity reports online and the request succeeds. Both image methods share one download
 * helper. Each keeps a dictionary of in-flight tasks, keyed by tile id or by version, so
 * overlapping requests for the same key await a single download. The entry is removed once that
 * download ends, so a later call downloads again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldaRel;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.inputs;
using Serilog;
using Entities.Abstractions.Generics;
namespace StudioRuntimes.Managers
{
	internal class InfoManager : IInfoManager
	{
		private readonly ILogger _logger;
		private readonly Session _session;
		private readonly IInternetConnectivityManager _connectivityManager;
		public EventList<RmpPromoTile> PromoTiles { get; } = new EventList<RmpPromoTile>();

		private readonly ConcurrentDictionary<string, Task<byte[]>> _currentPromoTileImageDownloadingTasks = new ConcurrentDictionary<string, Task<byte[]>>();
		private readonly ConcurrentDictionary<Version, Task<byte[]>> _currentReleaseInfoImageDownloadingTasks = new ConcurrentDictionary<Version, Task<byte[]>>();
		private readonly List<RmpPromoTile> _fallbackPromoTiles = new List<RmpPromoTile> {
			new RmpPromoTile {
				Id = "0bea591af5061e353b18df4366dcce08",
				Name = "studio_offline",
				Title = "Your changes will be synced to the cloud when you go back online",
				Category = "Offline",
				ImageUrl = "PromoTiles/join-discord-community",
				CreatedAt = new DateTime(2022, 1, 30),
				UpdatedAt = new DateTime(2022, 1, 30)
				}
			};

		internal InfoManager(ILogger logger, Session session, IInternetConnectivityManager connectivityManager)
		{
			_logger = logger.ForContext<SceneManager>();
			_session = session;
			_connectivityManager = connectivityManager;
		}

		public async Task TryLoadPromoTiles(GarmeDor.models.ValueObjects.TeamId teamId)
		{
			// Starting from the fallback means being offline, or a failed request, still leaves
			// the offline tile in the list.
			IEnumerable<RmpPromoTile> promoTilesToSet = _fallbackPromoTiles;

			try
			{
				if (_connectivityManager.hasInternetConnectivity)
				{
					// Only the whole-hour part of the local offset is sent, so an offset of +05:30
					// sends 5.
					RmpPromoTileInput input = new RmpPromoTileInput
					{
						team_id = teamId,
						utc_offset = DateTimeOffset.Now.Offset.Hours
					};
					promoTilesToSet = await _session.ListPromoTiles(input);
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failed to load promo tiles.");
			}
			finally
			{
				// Runs even after a logged exception, so PromoTiles always ends up holding either
				// the server result or the fallback, never a mix.
				PromoTiles.Clear();
				PromoTiles.AddRange(promoTilesToSet);
			}
		}

		public async Task<byte[]> DownloadPromoTileImage(RmpPromoTile tile)
		{
			if (_currentPromoTileImageDownloadingTasks.TryGetValue(tile.Id, out var cachedDownloadFileTask))
				return await cachedDownloadFileTask;

			Task<byte[]> downloadAndDecodeImageTask = DownloadImageByteArray(tile.ImageUrl);
			// If another caller added the same id between the lookup and this line, TryAdd returns
			// false and this call awaits its own task instead.
			_currentPromoTileImageDownloadingTasks.TryAdd(tile.Id, downloadAndDecodeImageTask);

			try
			{
				return await downloadAndDecodeImageTask;
			}
			finally
			{
				// Removal after completion makes the dictionary combine only overlapping calls. A
				// failed download is not kept around to be replayed.
				_currentPromoTileImageDownloadingTasks.TryRemove(tile.Id, out _);
			}
		}

		public async Task<byte[]> DownloadReleaseInfoImage(IVersionInfo versionInfo)
		{
			// Same in-flight pattern as promo tiles, keyed by the release version instead of an
			// id.
			if (_currentReleaseInfoImageDownloadingTasks.TryGetValue(versionInfo.Version, out var cachedDownloadFileTask))
				return await cachedDownloadFileTask;

			Task<byte[]> downloadAndDecodeImageTask = DownloadImageByteArray(versionInfo.ImageUrl);
			_currentReleaseInfoImageDownloadingTasks.TryAdd(versionInfo.Version, downloadAndDecodeImageTask);

			try
			{
				return await downloadAndDecodeImageTask;
			}
			finally
			{
				_currentReleaseInfoImageDownloadingTasks.TryRemove(versionInfo.Version, out _);
			}
		}

		private async Task<byte[]> DownloadImageByteArray(string imageUrl)
		{
			byte[] imageByteArray = await CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken(
				tokenSource => _session.assetDownloader.DownloadFileFromUrlAsync(imageUrl, tokenSource.Token, false));

			return imageByteArray ?? null;
		}
	}
}
