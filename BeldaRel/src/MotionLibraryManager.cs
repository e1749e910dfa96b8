/*
 * Acts as one facade over three collaborators: a MotionLibrarySearch built from the auth
 * environment, a purchase controller created lazily during InitializeAndLoad, and the injected
 * asset downloader. Most cart and ownership members use null-conditional calls, so before loading
 * they return defaults such as true, 0, false or AssetState.None. Every search entry point first
 * cancels pending library thumbnail downloads. For Team Library searches it passes the owned asset
 * ids from the controller as filters. Controller events are re-raised with the manager as sender,
 * and Dispose detaches every handler it attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Animation;
using Entities.Helper;
using Entities.Persistence.Notifications;
using EntityTypes.MotionLibrary;
using BeldaRel.Interfaces;
using BeldaRel.models;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;
using GarmeDorUtil;
using Serilog;
using TeamSearch;

namespace BeldaRel
{
    /// <summary>
    /// Joins search, the team cart and purchases, and asset downloads; the purchase controller
    /// exists only after InitializeAndLoad.
    /// </summary>
    public class MotionLibraryManager : IDisposable, IMotionLibraryManager
    {
        /// <summary>
        /// Keyed by organization id and refilled by PopulateOrganizations; the same dictionary
        /// object is handed to the search through SetOrganizationCache.
        /// </summary>
        private readonly Dictionary<string, RmpOrganization> _organizationsCache = new Dictionary<string, RmpOrganization>();
        private readonly ILogger _logger;
        private readonly Session _session;

        /// <summary>
        /// Created in the constructor for the given environment and kept for the manager's whole
        /// lifetime.
        /// </summary>
        private readonly MotionLibrarySearch _motionLibrarySearch;
        private readonly ILibraryAssetDownloader _libraryAssetDownloader;
        /// <summary>
        /// Not readonly because SetMotionLibraryApiInstance assigns it; it stays null until
        /// InitializeAndLoad reaches that step.
        /// </summary>
        private IMotionLibraryPurchaseController _motionLibraryPurchaseController;

        /// <summary>
        /// Each of these is raised only by the private handlers at the end of the class, which
        /// forward the purchase controller's events.
        /// </summary>
        public event EventHandler<CartUpdatedEventArgs> onCartUpdated;
        public event EventHandler onTeamLibraryDataUpdated;
        public event EventHandler onSearchResultsReturned;
        public event EventHandler<List<MotionLibraryAssetViewData>> onTeamPurchaseCompleted;
        public event EventHandler onTeamBalanceTopUp;
        
        /// <summary>
        /// The cache is filled as the last step of InitializeAndLoad.
        /// </summary>
        public EventList<MotionLibraryAssetViewData> motionLibraryNewestAssets => _motionLibrarySearch.cachedAllMotionLibraryAssets;

        /// <summary>
        /// The logger must be non-null because ForContext is called on it at once. A null session
        /// throws ArgumentNullException. A null downloader is not checked here; the ! operators
        /// below only silence nullable warnings, so it fails when a download member is called.
        /// </summary>
        public MotionLibraryManager(ILogger logger, Session session, ILibraryAssetDownloader libraryAssetDownloader, AuthEnvironment environment = AuthEnvironment.Production)
        {
            // Tags every log entry from this manager with its type as the source context.
            _logger = logger.ForContext<MotionLibraryManager>();
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _libraryAssetDownloader = libraryAssetDownloader;
            _motionLibrarySearch = new MotionLibrarySearch(environment);

            // Paired with the unsubscribe in Dispose.
            _motionLibrarySearch.onSearchRequested += MotionLibrarySearch_OnSearchRequested;
        }

        public void Dispose()
        {
            _motionLibrarySearch.onSearchRequested -= MotionLibrarySearch_OnSearchRequested;

            // The controller is null when InitializeAndLoad never ran.
            if (_motionLibraryPurchaseController != null)
            {
                _motionLibraryPurchaseController.onCartUpdated -= MotionLibraryPurchaseController_onCartUpdated;
                _motionLibraryPurchaseController.onTeamLibraryDataUpdated -= MotionLibraryPurchaseController_onTeamLibraryDataUpdated;
                _motionLibraryPurchaseController.onTeamPurchaseCompleted -= MotionLibraryPurchaseController_onTeamPurchaseCompleted;
                _motionLibraryPurchaseController.onTeamBalanceTopUp -= MotionLibraryPurchaseController_onTeamBalanceTopUp;
                // Runs after the manager's own handlers are detached so the controller can release
                // its own subscriptions.
                _motionLibraryPurchaseController.UnsubscribeEvents();
            }
        }

        /// <summary>
        /// Order matters: the purchase controller and organization cache come first, because cart
        /// data is read through the controller and the search uses the organizations. Progress goes
        /// 0.1, 0.2, 0.3, then 1.0.
        /// </summary>
        public async Task InitializeAndLoad(TeamId teamId, IProgress<float> progressor)
        {
            progressor.Report(0.1f);
            await SetMotionLibraryApiInstance(progressor);
            await _motionLibrarySearch.InitializeMotionLibrarySearchApi(progressor);

            await UpdateTeamCartData(teamId, progressor);

            await _motionLibrarySearch.SetAllMotionLibraryAssetsCache(progressor);
            progressor.Report(1.0f);
        }

        /// <summary>
        /// Returns a new list on each call, so changing it does not alter the cache.
        /// </summary>
        public List<RmpOrganization> GetOrganizations() => _organizationsCache.Values.ToList();
        
        public string GetOrganizationName(string id) => _motionLibrarySearch.GetOrganizationName(id);

        public async Task PopulateOrganizations(IProgress<float> progressor)
        {
            // Reads the API object straight from the session. If this call throws, the cache is
            // left as it was, because Clear only runs after the await completes.
            List<RmpOrganization> organizations = await _session.moLibApi.ListOrganizations();

            // Reported before the cache is rebuilt; SetMotionLibraryApiInstance reports 0.3 after
            // this whole method returns.
            progressor.Report(0.2f);
            // Cleared before refilling; a repeated organization id makes Add throw.
            _organizationsCache.Clear();
            foreach (RmpOrganization org in organizations)
            {
                _organizationsCache.Add(org.id, org);
            }

            _motionLibrarySearch.SetOrganizationCache(_organizationsCache);
        }

        public void ClearTeam() => _motionLibrarySearch.ClearTeam();

        /// <summary>
        /// Each new search cancels the thumbnail downloads still pending for the previous results.
        /// </summary>
        public Task<MotionLibrarySearch.LibrarySearchResults> SearchMotionLibraryAsync(string query = "", int page = 0,
            Dictionary<string, List<string>> filters = null, LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.Relevance)
        {
            GarmeDor.CancellationTokenSourceProvidersManager.CancelAndDispose(
                CancellationTokenSourceTypes.DownloadLibraryThumbnails);
            // Team Library searches are limited to the owned asset ids; all other library types
            // search the whole catalogue.
            return libraryType switch
            {
                LibraryType.TeamLibrary =>
                    _motionLibrarySearch.SearchMotionLibrary(query,
                        page,
                        filters,
                        sorting,
                        idsToSearch: GetTeamLibraryIds()),
                _ => _motionLibrarySearch.SearchMotionLibrary(
                    query,
                    page,
                    filters,
                    sorting)
            };
        }

        /// <summary>
        /// Delegates with an empty query, page 0 and no filters. It therefore also cancels pending
        /// thumbnails and, for Team Library, limits results to owned ids.
        /// </summary>
        public async Task<MotionLibrarySearch.LibrarySearchResults> SearchForAllResults(LibraryType libraryType = LibraryType.MotionLibrary, global::TeamSearch.LibraryResultsSorting sorting = LibraryResultsSorting.Relevance)
        {
            return await SearchMotionLibraryAsync("", 0, null, libraryType, sorting);
        }

        public Dictionary<string, EventList<IMotionLibrarySearchParameter>> GetSearchFacets() =>
            _motionLibrarySearch.currentSearchFacetsDictionary;

        public EventList<IMotionLibrarySearchParameter> GetSearchFacet(string facet)
        {
            // A missing facet yields a fresh empty list that is not stored in the dictionary, so
            // anything added to it is not kept.
            if (_motionLibrarySearch.currentSearchFacetsDictionary.ContainsKey(facet))
                return _motionLibrarySearch.currentSearchFacetsDictionary[facet];
            else
                return new EventList<IMotionLibrarySearchParameter>();
        }
 
        public IMotionLibrarySearchParameter GetSearchParameter(string categoryName, string parameterName) =>
            _motionLibrarySearch.GetSearchParameter(categoryName, parameterName);

        public Task<MotionLibrarySearch.LibrarySearchResults> SearchForSpecificPublisherAsync(string publisherId,
            LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.Relevance)
        {
            // Same cancel-then-dispatch pattern as SearchMotionLibraryAsync; for non-team
            // libraries null is passed as the id list.
            GarmeDor.CancellationTokenSourceProvidersManager.CancelAndDispose(
                CancellationTokenSourceTypes.DownloadLibraryThumbnails);
            return libraryType switch
            {
                LibraryType.TeamLibrary => _motionLibrarySearch.SearchForSpecificPublisher(
                    publisherId,
                    sorting,
                    GetTeamLibraryIds()),
                _ => _motionLibrarySearch.SearchForSpecificPublisher(publisherId, sorting, null)
            };
        }

        public Task<MotionLibrarySearch.LibrarySearchResults> SearchForSpecificCategoryAsync(string categoryName,
            LibraryType libraryType = LibraryType.MotionLibrary, LibraryResultsSorting sorting = LibraryResultsSorting.Relevance)
        {
            GarmeDor.CancellationTokenSourceProvidersManager.CancelAndDispose(
                CancellationTokenSourceTypes.DownloadLibraryThumbnails);
            return libraryType switch
            {
                LibraryType.TeamLibrary => _motionLibrarySearch.SearchForSpecificCategory(
                    categoryName,
                    sorting,
                    GetTeamLibraryIds()),
                _ => _motionLibrarySearch.SearchForSpecificCategory(categoryName,
                    sorting, null)
            };
        }

        /// <summary>
        /// Unlike the other cart members, this one has no null guard and throws before
        /// initialization.
        /// </summary>
        public EventList<MotionLibraryAssetViewData> GetCartData() => _motionLibraryPurchaseController.UserTeamCartItems;

        /// <summary>
        /// Before initialization the cart counts as empty.
        /// </summary>
        public bool IsCartEmpty() => _motionLibraryPurchaseController?.IsCartEmpty() ?? true;

        public int GetCartItemsCount() => _motionLibraryPurchaseController?.GetCartItemsCount() ?? 0;
        
        /// <summary>
        /// Before initialization GetAssetState returns None, so this is false.
        /// </summary>
        public bool IsAssetInCart(MotionLibraryAssetViewData asset) => GetAssetState(asset) == AssetState.InCart;

        public async Task<RmpOrder> PurchaseAssetsInCartAsync()
        {
            // If the controller is null the null-conditional yields a null task, and awaiting it
            // throws NullReferenceException.
            var rmpOrder = await _motionLibraryPurchaseController?.PurchaseAssetsInCartAsync();
            
            return rmpOrder;
        }

        /// <summary>
        /// Before initialization these return a null Task, not a completed one.
        /// </summary>
        public Task AddAssetToCartAsync(MotionLibraryAssetViewData asset) => _motionLibraryPurchaseController?.AddAssetToCartAsync(asset);

        public Task RemoveAssetFromCartAsync(MotionLibraryAssetViewData asset) => _motionLibraryPurchaseController?.RemoveAssetFromCartAsync(asset);

        public Task EmptyCart() => _motionLibraryPurchaseController?.EmptyCart();

        public async Task<float> GetCurrentFundsInAccountAsync()
        {
            // The controller returns a balance in cents.
            int balanceInCents = await _motionLibraryPurchaseController?.GetCurrentFundsInAccountAsync();
            balanceInCents *= -1; // Team balance is negative, if not there are funds in account
            // For example, a returned value of -2550 becomes 2550 cents, which is 25.50.
            var balanceInDollars = balanceInCents / 100f;
            return balanceInDollars;
        }

        /// <summary>
        /// Like IsAssetInCart, this is false before initialization.
        /// </summary>
        public bool IsAssetPurchased(MotionLibraryAssetViewData asset) => GetAssetState(asset) == AssetState.Owned;

        /// <summary>
        /// Defaults to false when there is no controller, so the result differs from IsCartEmpty's
        /// default of true.
        /// </summary>
        public bool AreAllCartItemsPurchased() => _motionLibraryPurchaseController?.AreAllCartItemsPurchased() ?? false;

        /// <summary>
        /// Both IsAssetInCart and IsAssetPurchased are answered from this single state value.
        /// </summary>
        public AssetState GetAssetState(MotionLibraryAssetViewData asset) => _motionLibraryPurchaseController?.GetAssetState(asset) ?? AssetState.None;

        /// <summary>
        /// Runs only once; repeated initialization keeps the first controller and its event
        /// subscriptions.
        /// </summary>
        private async Task SetMotionLibraryApiInstance(IProgress<float> progressor)
        {
            // Because of this guard, if PopulateOrganizations threw on a first run, a later
            // InitializeAndLoad skips both the controller setup and the organization refill.
            if (_motionLibraryPurchaseController != null)
                return;

            // Receives the logger that already has this manager's context, plus the shared
            // session.
            _motionLibraryPurchaseController = new MotionLibraryPurchaseController(_logger, _session);

            // The handlers are attached before UpdateTeamData runs, so cart and library updates
            // raised while loading are already forwarded to listeners.
            _motionLibraryPurchaseController.onCartUpdated += MotionLibraryPurchaseController_onCartUpdated;
            _motionLibraryPurchaseController.onTeamLibraryDataUpdated += MotionLibraryPurchaseController_onTeamLibraryDataUpdated;
            _motionLibraryPurchaseController.onTeamPurchaseCompleted += MotionLibraryPurchaseController_onTeamPurchaseCompleted;
            _motionLibraryPurchaseController.onTeamBalanceTopUp += MotionLibraryPurchaseController_onTeamBalanceTopUp;
            // Reports 0.2 itself, then control returns here to report 0.3.
            await PopulateOrganizations(progressor);

            progressor.Report(0.3f);
        }

        private List<string> GetTeamLibraryIds()
        {
            // With no controller, a team search gets an empty id list. Otherwise owned ids such as
            // a1 and b2 become objectID:a1 and objectID:b2.
            if (_motionLibraryPurchaseController == null)
                return new List<string>();

            // Formats each owned id as an "objectID:<id>" filter for the search.
            return _motionLibraryPurchaseController.OwnedAssetsIds
                .Select(x => $"objectID:{x}")
                .ToList();
        }

        /// <summary>
        /// Throws NullReferenceException if the controller has not been created.
        /// </summary>
        private async Task UpdateTeamCartData(TeamId currentTeamId, IProgress<float> progressor)
        {
            // Needs the controller created by SetMotionLibraryApiInstance, so it must run after
            // it.
            await _motionLibraryPurchaseController.UpdateTeamData(currentTeamId, progressor);
        }
        
        /// <summary>
        /// The downloader returns null instead of a task when no user session has been set, so
        /// callers must check the result before awaiting.
        /// </summary>
        public Task<CharacterClip> DownloadMotionLibraryAnimationAsync(AssetId asset_id, bool downloadPreview = false) =>
            _libraryAssetDownloader!.DownloadMotionLibraryAsset<CharacterClip>(asset_id, downloadPreview);
        
        /// <summary>
        /// The URL is built by the downloader's API object, which exists only after a user session
        /// is set; before that this call throws.
        /// </summary>
        public string GetPublisherBanner(string org_id) => _libraryAssetDownloader!.GetPublisherBanner(org_id);

        public string GetPublisherLogo(string org_id)  => _libraryAssetDownloader!.GetPublisherLogo(org_id);

        public string GetMotionLibraryAssetAnimationPreviewUrl(AssetId asset_id) => 
            _libraryAssetDownloader!.GetMotionLibraryAssetAnimationPreviewUrl(asset_id);

        /// <summary>
        /// Only the file transfer is inside the downloader's try/catch. An exception while getting
        /// the URL from the controller propagates to the caller instead of becoming a notification.
        /// </summary>
        public async Task<bool> DownloadAssetFbx(AssetId assetId, string folderPath, string assetName,
            Action openFolderAction)
        {
            // The URL comes from the purchase controller; a failed download shows a notification
            // and returns false.
            string fileUrl = await _motionLibraryPurchaseController?.GetAssetFbxUrl(assetId);
            
            return await _libraryAssetDownloader!.DownloadMotionLibraryAssetAsync(fileUrl, folderPath, assetName, openFolderAction);
        }

        /// <summary>
        /// The downloader builds the thumbnail URL from the asset id in the view data's metadata.
        /// </summary>
        public async Task<byte[]> DownloadMotionLibraryAssetThumbnailAsync(MotionLibraryAssetViewData motionLibraryAssetViewData) 
        { 
            return await _libraryAssetDownloader!.DownloadMotionLibraryAssetThumbnailAsync(motionLibraryAssetViewData);
        }

        /// <summary>
        /// Performs the same cancellation that the search methods do inline, for searches started
        /// by the search object itself.
        /// </summary>
        private static void CancelPendingMotionLibraryThumbnailDownloads()
        {
            CancellationTokenSourceProvidersManager.CancelAndDispose(
                CancellationTokenSourceTypes.DownloadLibraryThumbnails);
        }

        /// <summary>
        /// Also cancels thumbnail downloads when the search object itself requests a search.
        /// </summary>
        private void MotionLibrarySearch_OnSearchRequested(object sender, string searchTerm)
        {
            CancelPendingMotionLibraryThumbnailDownloads();
        }

        /// <summary>
        /// Replaces the sender with this manager but passes the cart arguments through unchanged.
        /// </summary>
        private void MotionLibraryPurchaseController_onCartUpdated(object sender, CartUpdatedEventArgs cartUpdatedEventArgs)
        {
            this.onCartUpdated?.Invoke(this, cartUpdatedEventArgs);
        }

        /// <summary>
        /// The controller's own event arguments are dropped and listeners receive EventArgs.Empty.
        /// </summary>
        private void MotionLibraryPurchaseController_onTeamLibraryDataUpdated(object sender, EventArgs e)
        {
            onTeamLibraryDataUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The purchased asset list is forwarded as the same object, so listeners see exactly what
        /// the controller sent.
        /// </summary>
        private void MotionLibraryPurchaseController_onTeamPurchaseCompleted(object sender, List<MotionLibraryAssetViewData> order)
        {
            onTeamPurchaseCompleted?.Invoke(this, order);
        }

        /// <summary>
        /// The top-up response is not forwarded; listeners get only the signal.
        /// </summary>
        private void MotionLibraryPurchaseController_onTeamBalanceTopUp(object sender, RmpTopUpResponse e)
        {
            onTeamBalanceTopUp?.Invoke(this, EventArgs.Empty);
        }
    }
}
