/*
 * Contract for fetching motion-library content: free animations for export, thumbnails, typed
 * asset content and raw files from URLs. It also builds URLs for thumbnails, animation previews
 * and publisher banners and logos. Implementations are disposable and expose an event for
 * downloaded animations.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldaRel.Interfaces;
using BeldaRel.models;
using GarmeDor.models.ValueObjects;

namespace BeldaRel.Interfaces {
    public interface ILibraryAssetDownloader : IDisposable {
        event EventHandler<AssetsDownloadedEventArgs> onMotionLibraryAnimationsDownloaded;
        
        Task<bool> DownloadMotionLibraryFreeAnimationAndExportAsync(List<MotionLibraryAssetViewData> assetsToDownload);

        Task<byte[]> DownloadMotionLibraryAssetThumbnailAsync(MotionLibraryAssetViewData motionLibraryAssetViewData);

        /// <summary>
        /// T must be a reference type; the flag selects a preview download instead of the full
        /// asset.
        /// </summary>
        Task<T> DownloadMotionLibraryAsset<T>(AssetId asset_id, bool downloadPreview) where T : class;
        /// <summary>
        /// By default the request is sent without the session access token.
        /// </summary>
        Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, bool useSessionAccessToken = false);

        Task<string> GetMotionLibraryFreeAssetDownloadUrlAsync(AssetId asset_id);

        string GetMotionLibraryAssetThumbnailUrl(AssetId asset_id);
        string GetMotionLibraryAssetAnimationPreviewUrl(AssetId asset_id);
        
        string GetExportFolderName();
        string GetPublisherBanner(string org_id);
        string GetPublisherLogo(string org_id);

        /// <summary>
        /// Takes a ready URL plus a target folder and name, and an action for opening that folder.
        /// </summary>
        public Task<bool> DownloadMotionLibraryAssetAsync(
            string downloadUrl,
            string folderPath,
            string assetName,
            Action openFolderAction);
    }
}
