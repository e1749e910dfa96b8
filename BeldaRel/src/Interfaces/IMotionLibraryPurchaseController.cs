/*
 * Contract for the team-facing side of motion-library purchasing. It tracks owned asset ids and
 * the team cart, refreshes team data for a given team with progress, and places orders for the
 * cart. It also answers per-asset questions such as whether an asset is in the cart or owned, and
 * what its state is.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using EntityTypes.MotionLibrary;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;

namespace BeldaRel.Interfaces {
    public interface IMotionLibraryPurchaseController {
        event EventHandler<CartUpdatedEventArgs> onCartUpdated;
        event EventHandler onTeamLibraryDataUpdated;
        event EventHandler<List<MotionLibraryAssetViewData>> onTeamPurchaseCompleted;
        /// <summary>
        /// The top-up event carries an RmpTopUpResponse, while the manager interface declares it as
        /// a plain EventHandler.
        /// </summary>
        event EventHandler<RmpTopUpResponse> onTeamBalanceTopUp;
        
        IReadOnlyList<AssetId> OwnedAssetsIds { get; }
        EventList<MotionLibraryAssetViewData> UserTeamCartItems { get; }

        #region Session Control
        void UnsubscribeEvents();
        Task UpdateTeamData(TeamId currentTeamId, IProgress<float> progressor);
        Task<RmpOrder> PurchaseAssetsInCartAsync();
        #endregion

        #region Cart Control
        Task AddAssetToCartAsync(MotionLibraryAssetViewData asset);
        Task RemoveAssetFromCartAsync(MotionLibraryAssetViewData asset);
        Task EmptyCart();
        /// <summary>
        /// Funds are returned as an int here.
        /// </summary>
        Task<int> GetCurrentFundsInAccountAsync();
        bool AreAllCartItemsPurchased();
        bool IsCartEmpty();
        int GetCartItemsCount();
        bool IsAssetInCart(MotionLibraryAssetViewData asset);
        bool IsAssetPurchased(MotionLibraryAssetViewData asset);
        AssetState GetAssetState(MotionLibraryAssetViewData asset);
        /// <summary>
        /// Resolves the FBX download URL for one asset id.
        /// </summary>
        Task<string> GetAssetFbxUrl(AssetId assetId);
        #endregion
    }
}
