/*
 * Fetches Motion Library assets, thumbnails and publisher URLs on top of a Session and its
 * AssetDownloader. The Motion Library API object is taken from the session each time the session
 * raises onUserSessionSet, so most members depend on that event having fired. The batch export
 * downloads every free asset in a list as .fbx files into a folder under temp persistence. When
 * all of them finish, it raises an event with the counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BeldaRel.Interfaces;
using BeldaRel.models;
using BeldaRel.ObjectPersistence;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using GarmeDorUtil;
using Entities.Animation;
using Entities.Persistence.Notifications;

namespace BeldaRel
{
    /// <summary>
    /// Both counts are floats, so a handler can divide them into a progress fraction directly.
    /// </summary>
    public class AssetsDownloadedEventArgs
    {
        public float assetsDownloaded { get; }
        public float totalAssetsRequestedForDownload { get; }

        public AssetsDownloadedEventArgs(float assetsDownloaded, float totalAssetsRequestedForDownload)
        {
            this.assetsDownloaded = assetsDownloaded;
            this.totalAssetsRequestedForDownload = totalAssetsRequestedForDownload;
        }
    }
    
    public class LibraryAssetDownloader : ILibraryAssetDownloader, IDisposable
    {
        /// <summary>
        /// Raised only by the free-asset export, after all of its downloads have finished.
        /// </summary>
        public event EventHandler<AssetsDownloadedEventArgs> onMotionLibraryAnimationsDownloaded;
        
        private readonly Session _session;
        private readonly AssetDownloader _assetDownloader;
        private readonly string _motionLibraryExportFolderName;

        private readonly TempPersistence _tempPersistence;

        /// <summary>
        /// Null until the session raises onUserSessionSet. Members that dereference it directly
        /// need that event to have fired first.
        /// </summary>
        private MotionLibraryApi _moLibApi;

        public LibraryAssetDownloader(Session session, TempPersistence persistence, string motionLibraryExportFolderName)
        {
            _session = session;
            _tempPersistence = persistence;
            _motionLibraryExportFolderName = motionLibraryExportFolderName;
            _assetDownloader = session.assetDownloader;
            // Dispose removes this handler so the session stops calling into this instance.
            session.onUserSessionSet += Session_OnUserSessionSet;
        }

        public void Dispose()
        {
            _session.onUserSessionSet -= Session_OnUserSessionSet;
        }

        public Task<T> DownloadMotionLibraryAsset<T>(AssetId asset_id, bool downloadPreview) where T : class
        {
            // Returns a null Task, not a Task holding null, while the API is unset, so callers
            // must check for null before awaiting.
            if (_moLibApi == null) return null;

            var previewUrl = downloadPreview
                ? _moLibApi.GetMLAssetPreviewUrl(asset_id)
                : _moLibApi.GetMLAssetUrl(asset_id);

            return _assetDownloader.DownloadAssetWithSessionAccessTokenAsync<T>(previewUrl);
        }

        public Task<string> GetMotionLibraryFreeAssetDownloadUrlAsync(AssetId asset_id) =>
            _moLibApi.DownloadFreeMotionAsset(asset_id);

        public string GetPublisherLogo(string org_id) => _moLibApi.GetPublisherLogoUrl(org_id);

        public string GetPublisherBanner(string org_id) => _moLibApi.GetPublisherBannerUrl(org_id);

        public string GetMotionLibraryAssetAnimationPreviewUrl(AssetId asset_id) =>
            _moLibApi.GetMLAssetPreviewUrl(asset_id);

        public Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, bool useSessionAccessToken = false) =>
            _assetDownloader.DownloadFileFromUrlAsync(fileUrl, useSessionAccessToken);

        /// <summary>
        /// The URL is null while the API is unset; the download goes through the queued path of
        /// AssetDownloader.
        /// </summary>
        public Task<byte[]> DownloadMotionLibraryAssetThumbnailAsync(MotionLibraryAssetViewData motionLibraryAssetViewData)
        {
            string url = GetMotionLibraryAssetThumbnailUrl(motionLibraryAssetViewData.molibAssetMetaData.asset_id);

            return _assetDownloader.DownloadAssetAsync(url);
        }

        public async Task<bool> DownloadMotionLibraryFreeAnimationAndExportAsync(
            List<MotionLibraryAssetViewData> assetsToDownload)
        {
            var validDownloadedAssetCounter = 0;

            // Shows the start notification at most once, and only if at least one asset in the
            // list is free and has an id.
            foreach (var assetToDownload in assetsToDownload)
            {
                if (assetToDownload.molibAssetMetaData.asset_id != null && assetToDownload.molibAssetMetaData.price_tier ==
                    MotionLibraryAssetViewData.MoLibAssetPriceCategories.Free)
                {
                    NotificationSystem.Log("Starting download of Motion Library assets...",
                        type: Entities.Persistence.Notifications.NotificationType.Info);
                    break;
                }
            }

            var downloadingTasks = new List<Task>();

            // Download URLs are fetched one after another with await. Each file download is
            // started without being awaited, so the transfers overlap while the URL requests stay
            // sequential.
            foreach (var assetToDownload in assetsToDownload)
            {
                if (assetToDownload.molibAssetMetaData.price_tier !=
                    MotionLibraryAssetViewData.MoLibAssetPriceCategories.Free)
                    continue;

                var downloadUrl =
                    await GetMotionLibraryFreeAssetDownloadUrlAsync(assetToDownload.molibAssetMetaData.asset_id);
                var folderPath = Path.Combine(_tempPersistence.GetTempPersistencePath(), _motionLibraryExportFolderName);
                // An asset named "Walk" becomes "Walk.fbx"; an empty or null name falls back to
                // the asset id's text.
                var filename = (!string.IsNullOrEmpty(assetToDownload.name)
                    ? assetToDownload.name
                    : assetToDownload.molibAssetMetaData.asset_id.ToString()) + ".fbx";

                downloadingTasks.Add(_assetDownloader.DownloadAndSaveToFileAsync(
                    downloadUrl,
                    folderPath,
                    filename,
                    true));

                // Counts only free assets. If 5 are requested and 3 are free, the event receives
                // (3, 5).
                validDownloadedAssetCounter++;
            }

            // If any download fails, WhenAll rethrows: the event is not raised and the exception
            // reaches the caller instead of a result.
            await Task.WhenAll(downloadingTasks);
            onMotionLibraryAnimationsDownloaded?.Invoke(this,
                new AssetsDownloadedEventArgs(validDownloadedAssetCounter, assetsToDownload.Count));
            return true;
        }

        /// <summary>
        /// Uses the Session's access token and passes folderPath directly as the destination.
        /// Unlike DownloadAndSaveToFileAsync, it creates no folder and checks no path.
        /// </summary>
        public async Task<bool> DownloadMotionLibraryAssetAsync(string downloadUrl, string folderPath, string assetName,
            Action openFolderAction)
        {
            try
            {
                var accessToken = _session.accessToken;
                await FileTransfer.Download(downloadUrl, folderPath, accessToken);
                NotificationSystem.Log("Motion Library asset '" + assetName + "' was downloaded successfully.",
                    type: Entities.Persistence.Notifications.NotificationType.Success,
                    buttonText: "Open folder",
                    buttonAction: openFolderAction);

                return true;
            }
            catch
            {
                NotificationSystem.Log("File failed to download.",
                    type: Entities.Persistence.Notifications.NotificationType.Error);
                return false;
            }
        }

        /// <summary>
        /// Null-conditional, so this returns null instead of throwing while the API is unset.
        /// </summary>
        public string GetMotionLibraryAssetThumbnailUrl(AssetId asset_id) =>
            _moLibApi?.GetMLAssetThumbnailUrl(asset_id);
        
        public string GetExportFolderName() => _motionLibraryExportFolderName;
        
        /// <summary>
        /// Replaces the API object with the newly set session's each time the event fires.
        /// </summary>
        private void Session_OnUserSessionSet(object sender, EventArgs eventArgs)
        {
            _moLibApi = _session.moLibApi;
        }
    }
}
