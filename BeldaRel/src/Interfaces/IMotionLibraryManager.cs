/*
 * Contract for the motion-library front end used by the application. It covers search facets and
 * queries, organization lookups, publisher imagery, the team's funds, the cart and its purchase,
 * and animation, FBX and thumbnail downloads. Events report cart changes, team library refreshes,
 * completed purchases and balance top-ups. InitializeAndLoad takes a team id and a progress
 * reporter. ClearTeam and Dispose are declared here as plain members rather than through
 * IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Animation;
using EntityTypes.MotionLibrary;
using static BeldaRel.MotionLibrarySearch;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using TeamSearch;

namespace BeldaRel.Interfaces {
    public interface IMotionLibraryManager {
        event EventHandler<CartUpdatedEventArgs> onCartUpdated;
        event EventHandler onTeamLibraryDataUpdated;
        event EventHandler<List<MotionLibraryAssetViewData>> onTeamPurchaseCompleted;
        event EventHandler onTeamBalanceTopUp;

        EventList<MotionLibraryAssetViewData> motionLibraryNewestAssets { get; }

        #region Session
        /// <summary>
        /// Facets are keyed by name, and each maps to an observable list of filter parameters.
        /// </summary>
        Dictionary<string, EventList<IMotionLibrarySearchParameter>> GetSearchFacets();
        EventList<IMotionLibrarySearchParameter> GetSearchFacet(string facet);
        /// <summary>
        /// A single parameter is looked up by its category name and its parameter name.
        /// </summary>
        IMotionLibrarySearchParameter GetSearchParameter(string categoryName, string parameterName);
        Task InitializeAndLoad(TeamId teamId, IProgress<float> progressor);
        void Dispose();
        void ClearTeam();

        List<RmpOrganization> GetOrganizations();
        string GetOrganizationName(string organizationId);
        
        /// <summary>
        /// Defaults are an empty query, the first page (0), no filters, the motion library and
        /// best-match sorting. Filters map a filter name to the list of accepted values.
        /// </summary>
        Task<LibrarySearchResults> SearchMotionLibraryAsync(
            string query = "",
            int page = 0,
            Dictionary<string, List<string>> filters = null,
            LibraryType libraryType = LibraryType.MotionLibrary,
            LibraryResultsSorting sorting = LibraryResultsSorting.BestMatch);
        /// <summary>
        /// Runs a search with no query or filters for the chosen library and sorting.
        /// </summary>
        Task<LibrarySearchResults> SearchForAllResults(
            LibraryType libraryType = LibraryType.MotionLibrary,
            LibraryResultsSorting sorting = LibraryResultsSorting.BestMatch);
        Task<LibrarySearchResults> SearchForSpecificPublisherAsync(
            string publisherId,
            LibraryType libraryType = LibraryType.MotionLibrary,
            LibraryResultsSorting sorting = LibraryResultsSorting.BestMatch);
        Task<LibrarySearchResults> SearchForSpecificCategoryAsync(
            string categoryName,
            LibraryType libraryType = LibraryType.MotionLibrary,
            LibraryResultsSorting sorting = LibraryResultsSorting.BestMatch);
       
        string GetPublisherBanner(string org_id);
        string GetPublisherLogo(string org_id);
        string GetMotionLibraryAssetAnimationPreviewUrl(AssetId asset_id);
        
        /// <summary>
        /// Funds are returned as a float here, while the purchase controller returns them as an
        /// int.
        /// </summary>
        Task<float> GetCurrentFundsInAccountAsync();
        #endregion

        #region Cart Control
        EventList<MotionLibraryAssetViewData> GetCartData();
        bool IsCartEmpty();
        int GetCartItemsCount();
        bool IsAssetInCart(MotionLibraryAssetViewData asset);
        Task AddAssetToCartAsync(MotionLibraryAssetViewData asset);
        Task RemoveAssetFromCartAsync(MotionLibraryAssetViewData asset);
        Task EmptyCart();
        /// <summary>
        /// Buys everything currently in the cart and returns the resulting order.
        /// </summary>
        Task<RmpOrder> PurchaseAssetsInCartAsync();
        bool IsAssetPurchased(MotionLibraryAssetViewData asset);
        bool AreAllCartItemsPurchased();
        AssetState GetAssetState(MotionLibraryAssetViewData asset);
        #endregion

        #region Asset download
        Task<CharacterClip> DownloadMotionLibraryAnimationAsync(AssetId asset_id, bool downloadPreview = false);

        /// <summary>
        /// Unlike the downloader's URL-based method, this takes an asset id, so the download URL
        /// must be resolved before downloading.
        /// </summary>
        Task<bool> DownloadAssetFbx(
            AssetId assetId,
            string folderPath,
            string assetName,
            Action openFolderAction);
        
        Task<byte[]> DownloadMotionLibraryAssetThumbnailAsync(MotionLibraryAssetViewData motionLibraryAssetViewData);
        #endregion
    }
}
