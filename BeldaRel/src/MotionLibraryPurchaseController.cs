/*
 * Keeps a local copy of one team's motion-library cart and its owned asset ids, and keeps both in
 * step with a remote API reached through the session. UpdateTeamData must run first: it sets the
 * team and cart ids that every later cart request sends, then fills both caches. Each cart change
 * calls the API before it edits the local EventList, then raises onCartUpdated. Checkout and
 * top-up notifications from the session's notifier are passed on as this class's own events until
 * UnsubscribeEvents detaches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using EntityTypes.MotionLibrary;
using BeldaRel.Interfaces;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;
using Serilog;

namespace BeldaRel
{
    public class MotionLibraryPurchaseController : IMotionLibraryPurchaseController
    {
        /// <summary>
        /// The API is read from the session on each use through the property below, so the
        /// controller always talks to whatever API the session currently holds.
        /// </summary>
        private readonly Session _session;
        /// <summary>
        /// Set only by UpdateTeamData, so until it has run every API call passes the field's
        /// default value.
        /// </summary>
        private TeamId _currentTeamId;
        private string _currentCartId;
        private readonly ILogger _logger;
        
        
        private GarmeDor.MotionLibraryApi _motionLibraryApi => _session.moLibApi;

        public event EventHandler<CartUpdatedEventArgs> onCartUpdated;
        public event EventHandler onTeamLibraryDataUpdated;
        public event EventHandler<List<MotionLibraryAssetViewData>> onTeamPurchaseCompleted;
        public event EventHandler<RmpTopUpResponse> onTeamBalanceTopUp;

        public EventList<MotionLibraryAssetViewData> UserTeamCartItems => _userTeamCartItems;
        public IReadOnlyList<AssetId> OwnedAssetsIds => _ownedAssetsIds;
        /// <summary>
        /// Items are matched by asset_id, not by reference, in every lookup here.
        /// </summary>
        private readonly EventList<MotionLibraryAssetViewData> _userTeamCartItems = new EventList<MotionLibraryAssetViewData>();
        /// <summary>
        /// Replaced as a whole by UpdateOwnedAssetsCache and never edited item by item.
        /// </summary>
        private readonly List<AssetId> _ownedAssetsIds = new List<AssetId>();

        public MotionLibraryPurchaseController(ILogger logger, Session session)
        {
            _session = session;
            _logger = logger.ForContext<MotionLibraryPurchaseController>();
            InitializeSubscriptions();
        }
        
        /// <summary>
        /// The cart is fetched, or created, first so its id is stored before the caches are filled,
        /// and the event fires only after both caches hold the new team's data.
        /// </summary>
        public async Task UpdateTeamData(TeamId currentTeamId, IProgress<float> progressor)
        {
            // Progress is reported at fixed rising fractions; a null progressor is skipped.
            progressor?.Report(0.7f);
            
            _currentTeamId = currentTeamId;
            var userTeamCart = await GetUserTeamCart();
            // Every later add, remove, empty and checkout request uses this stored cart id.
            _currentCartId = userTeamCart.cart_id;
            
            progressor?.Report(0.8f);
            await UpdateOwnedAssetsCache();
            
            progressor?.Report(0.9f);
            UpdateUserTeamCartItemsCache(userTeamCart);
            
            _logger.Information(
                "Motion Library Team Data updated\nCurrent Team ID = {currentTeamId}\nCurrent Cart ID = {_currentCartId}",
                currentTeamId, _currentCartId);
            onTeamLibraryDataUpdated?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Called once from the constructor; UnsubscribeEvents removes the same two handlers.
        /// </summary>
        private void InitializeSubscriptions()
        {
            _session.notifier.onCheckoutTeamCart += Notifier_onCheckoutTeamCart;
            _session.notifier.onTeamBalanceTopUp += Notifier_onTeamBalanceTopUp;
        }
        
        
        /// <summary>
        /// Owned ids are refreshed before listeners are told, so a listener calling GetAssetState
        /// already sees the ordered assets as Purchased.
        /// </summary>
        private async void Notifier_onCheckoutTeamCart(object sender, RmpOrder order)
        {
            await UpdateOwnedAssetsCache();
            onTeamPurchaseCompleted?.Invoke(this, ConvertRmpMotionAssetToMotionLibraryAssetViewData(order.item_lines));
        }
        
        private void Notifier_onTeamBalanceTopUp(object sender, RmpTopUpResponse topUpResponse)
        {
            onTeamBalanceTopUp?.Invoke(this, topUpResponse);
        }
        
        public void UnsubscribeEvents()
        {
           _session.notifier.onCheckoutTeamCart -= Notifier_onCheckoutTeamCart;
           _session.notifier.onTeamBalanceTopUp -= Notifier_onTeamBalanceTopUp;
        }
        
        /// <summary>
        /// Owned items are stripped from the cart first so they are not bought again; if nothing is
        /// left, an empty order with an initialized item list is returned and no checkout request
        /// is sent.
        /// </summary>
        public async Task<RmpOrder> PurchaseAssetsInCartAsync()
        {
            await RemoveAllPurchasedAssets();
            if (_userTeamCartItems.Count == 0)
            {
                RmpOrder order = new RmpOrder();
                order.CreateItemLinesList();
                onCartUpdated?.Invoke(this, new CartUpdatedEventArgs(CartEventType.EmptyCart));
                return order;
            }

            var rmpOrder = await _motionLibraryApi.CheckoutTeamCart(_currentTeamId, _currentCartId);
            // Owned ids are refreshed before the cart is emptied, so the just-bought assets report
            // Purchased rather than Available once they leave the cart.
            await UpdateOwnedAssetsCache();
            await EmptyCart();
            
            return rmpOrder;
        }

        public async Task AddAssetToCartAsync(MotionLibraryAssetViewData asset)
        {
            var assetId = asset.molibAssetMetaData.asset_id;
            // An asset already in the cart or already owned is skipped: no request and no event.
            if (IsAssetInCart(asset) || IsAssetPurchased(asset)) return;

            await _motionLibraryApi.AddTeamCartItem(_currentCartId, assetId, _currentTeamId);
            _userTeamCartItems.Add(asset);

            onCartUpdated?.Invoke(this, new CartUpdatedEventArgs(CartEventType.AddAsset, asset));
        }

        public async Task RemoveAssetFromCartAsync(MotionLibraryAssetViewData asset)
        {
            var assetId = asset.molibAssetMetaData.asset_id;
            // The remote removal comes first; the local removal then uses First, so the asset's id
            // must be in the local cart or First throws.
            await _motionLibraryApi.RemoveCartItem(_currentCartId, assetId);

            _userTeamCartItems.Remove(_userTeamCartItems.First(x => x.molibAssetMetaData.asset_id == assetId));

            onCartUpdated?.Invoke(this, new CartUpdatedEventArgs(CartEventType.RemoveAsset, asset));
        }

        public async Task EmptyCart()
        {
            await _motionLibraryApi.EmptyCart(_currentCartId);
            _userTeamCartItems.Clear();
            onCartUpdated?.Invoke(this, new CartUpdatedEventArgs(CartEventType.EmptyCart));
        }

        public async Task<int> GetCurrentFundsInAccountAsync()
        {
            return await _motionLibraryApi.GetTeamAccountBalance(_currentTeamId);
        }

        public async Task<List<AssetId>> GetOwnedAssetAsync()
        {
            List<RmpItemEntitlement> teamItemEntitlements = await _motionLibraryApi.ListTeamItemEntitlements(_currentTeamId);
            // Each entitlement's item_id string becomes an AssetId through AssetId.FromString.
            return teamItemEntitlements.Select(c => AssetId.FromString(c.item_id)).ToList();
        }

        public int GetCartItemsCount() => _userTeamCartItems.Count;

        public bool IsCartEmpty() => GetCartItemsCount() == 0;

        public bool IsAssetInCart(MotionLibraryAssetViewData asset) => _userTeamCartItems.Exists(x =>
            x.molibAssetMetaData.asset_id == asset.molibAssetMetaData.asset_id);

        public bool IsAssetPurchased(MotionLibraryAssetViewData asset) => _ownedAssetsIds.Exists(x => x == asset.molibAssetMetaData.asset_id);


        /// <summary>
        /// An empty cart returns false rather than true. Example: three items with two owned gives
        /// count 2, which is not 3, so the result is false.
        /// </summary>
        public bool AreAllCartItemsPurchased()
        {
            if (IsCartEmpty()) return false;
            int count = _userTeamCartItems.Count(x => _ownedAssetsIds.Contains(x.molibAssetMetaData.asset_id));
            return _userTeamCartItems.Count == count;
        }

        /// <summary>
        /// Ownership is checked first, so an owned asset that is still in the cart reports
        /// Purchased.
        /// </summary>
        public AssetState GetAssetState(MotionLibraryAssetViewData asset)
        {
            if (IsAssetPurchased(asset)) return AssetState.Purchased;
            if (IsAssetInCart(asset)) return AssetState.InCart;
            return AssetState.Available;
        }

        public async Task<string> GetAssetFbxUrl(AssetId assetId)
        {
            return await _motionLibraryApi.GetTeamMotionAssetDownloadUrl(_currentTeamId, assetId);
        }

        private List<MotionLibraryAssetViewData> ConvertRmpMotionAssetToMotionLibraryAssetViewData(List<RmpMotionAsset> rmpMotionAssetList) =>
            rmpMotionAssetList.Select(x => new MotionLibraryAssetViewData(x))
            .ToList<MotionLibraryAssetViewData>();
        
        private async Task UpdateOwnedAssetsCache()
        {
            _ownedAssetsIds.Clear();
            _ownedAssetsIds.AddRange(await GetOwnedAssetAsync());
        }
        
        /// <summary>
        /// The cache is cleared and stays empty when item_lines is empty or its first entry is
        /// null; only that first entry is checked.
        /// </summary>
        private void UpdateUserTeamCartItemsCache(RmpCart userTeamCart)
        {
            List<RmpMotionAsset> rmpMotionAssets = userTeamCart.item_lines;
            
            _userTeamCartItems.Clear();
            if (rmpMotionAssets.Count == 0) return;
            if(rmpMotionAssets[0] == null) return;
            _userTeamCartItems.AddRange(ConvertRmpMotionAssetToMotionLibraryAssetViewData(rmpMotionAssets));
        }
        
        private async Task<RmpCart> GetUserTeamCart()
        {
            // Without an API, an empty RmpCart is returned and no request is sent.
            if (_motionLibraryApi == null) return new RmpCart();
            
            var userTeamCart = await _motionLibraryApi.GetUserTeamCart(_currentTeamId);
            // A team without a cart gets a new one from the API.
            if (userTeamCart == null)
            {
                userTeamCart = await _motionLibraryApi.CreateTeamCart(_currentTeamId);
            }
            return userTeamCart;
        }
        
        
        private async Task RemoveAllPurchasedAssets()
        {
            // ToList takes a snapshot, so removing items from the cart does not disturb the loop;
            // each item leaves the local list before its remote removal, and no onCartUpdated
            // event is raised.
            foreach (var asset in _userTeamCartItems.Where(x => IsAssetPurchased(x)).ToList())
            {
                _userTeamCartItems.Remove(asset);
                var assetId = asset.molibAssetMetaData.asset_id;
                await _motionLibraryApi.RemoveCartItem(_currentCartId, assetId);
            }
        }
    }

    /// <summary>
    /// The one-argument constructor leaves asset null; it is used for EmptyCart events.
    /// </summary>
    public class CartUpdatedEventArgs : EventArgs
    {
        public CartEventType cartEventType { get; }
        public MotionLibraryAssetViewData asset { get; }

        public CartUpdatedEventArgs(CartEventType cartEventType)
        {
            this.cartEventType = cartEventType;
        }

        public CartUpdatedEventArgs(CartEventType cartEventType, MotionLibraryAssetViewData asset)
        {
            this.cartEventType = cartEventType;
            this.asset = asset;
        }
    }
}
