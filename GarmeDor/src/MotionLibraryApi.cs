/*
 * Wraps the motion library's GraphQL endpoint. Each method picks a query, mutation or subscription
 * document from MotionLibrarySchema. It sends that document with its variables through the
 * inherited Query, Mutation, Subscribe or Unsubscribe call, then unwraps the one field its
 * response type carries. The endpoint, real-time id and CDN base URLs all come from JalvorixUrls
 * for the environment chosen at construction. Cart work runs as steps against a cart id, from
 * CreateTeamCart through AddTeamCartItem to CheckoutTeamCart. Checkout and top-up results arrive
 * through subscriptions keyed by team.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Polly;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using GarmeDor.models.responses;
using GarmeDor.models.ValueObjects;
using GarmeDor.schemas;
using Serilog;


namespace GarmeDor
{
    public class MotionLibraryApi : AppSyncClient
    {
        /// <summary>
        /// Kept so the CDN URL builders resolve against the same environment as the API endpoint.
        /// </summary>
        private readonly AuthEnvironment _env;

        public MotionLibraryApi(ILogger logger, AuthEnvironment env = AuthEnvironment.Production, ResiliencePolicy policy = null) :
            base(logger.ForContext<MotionLibraryApi>(), JalvorixUrls.GetMlApiUrl(env), JalvorixUrls.GetMoLibApiRealTimeId(env), policy)
        {
            _env = env;
        }

        /// <summary>
        /// Passes the process-wide shared policy. That policy is null while the AppSync-level
        /// policy flag is off, so a client built this way can end up with no policy.
        /// </summary>
        public MotionLibraryApi(ILogger logger, AuthEnvironment env = AuthEnvironment.Production) : this(logger, env, ResiliencePolicyProvider.GetSharedAppSyncPolicy()){}

        public async Task<List<RmpOrganization>> ListOrganizations()
        {
            var query = MotionLibrarySchema.Queries.ListOrganizations;
            // Only this call passes a cache lifetime, one day; the other calls shown pass none.
            var result = await Query<ListOrganizationsResponse>(query, null, cacheLifetime: TimeSpan.FromDays(1));
            // Yields null, instead of throwing, when Query returns null.
            return result?.Data.ListOrganizations;
        }

        public async Task<string> DownloadFreeMotionAsset(AssetId assetId)
        {
            var query = MotionLibrarySchema.Queries.DownloadFreeMotionAsset;
            // Variables go in an anonymous object whose member names, such as asset_id, are the
            // variable names as they are sent.
            var result = await Query<DownloadFreeMotionAssetResponse>(query, new
            {
                asset_id = assetId
            });

            return result?.Data.DownloadFreeMotionAsset;
        }


        public async Task<string> GetTeamMotionAssetDownloadUrl(TeamId teamId, AssetId assetId)
        {
            var query = MotionLibrarySchema.Queries.DownloadTeamMotionAsset;
            var result = await Query<DownloadTeamMotionAssetResponse>(query, new
            {
                team_id = teamId,
                asset_id = assetId
            });

            return result.Data.DownloadTeamMotionAsset;
        }

        public async Task<int> GetTeamAccountBalance(TeamId teamId)
        {
            var mutation = MotionLibrarySchema.Queries.GetTeamAccountBalance;
            var result = await Query<GetTeamAccountBalanceResponse>(mutation, new
            {
                team_id = teamId
            });

            return result.Data.GetTeamAccountBalance;
        }

        public async Task<List<RmpItemEntitlement>> ListTeamItemEntitlements(TeamId teamId)
        {
            var mutation = MotionLibrarySchema.Queries.ListTeamItemEntitlements;
            var result = await Query<ListTeamItemEntitlementsResponse>(mutation, new
            {
                team_id = teamId
            });

            return result.Data.ListTeamItemEntitlements;
        }

        public async Task<RmpCart> GetUserTeamCart(TeamId teamId)
        {
            var query = MotionLibrarySchema.Queries.GetUserTeamCart;
            var result = await Query<GetUserTeamCartResponse>(query, new
            {
                team_id = teamId
            });

            return result.Data.GetUserTeamCart;
        }

        public async Task<RmpOrganization> GetOrganization(string id)
        {
            var query = MotionLibrarySchema.Queries.GetOrganization;
            var result = await Query<GetOrganizationResponse>(query, new
            {
                id
            });

            return result.Data.GetOrganization;
        }

        public async Task<RmpCart> DeleteCart(string cartId)
        {
            var mutation = MotionLibrarySchema.Mutations.DeleteCart;
            var result = await Mutation<DeleteCartResponse>(mutation, new
            {
                cart_id = cartId
            });

            return result?.Data.DeleteCart;
        }

        public async Task<RmpCart> EmptyCart(string cartId)
        {
            var mutation = MotionLibrarySchema.Mutations.EmptyCart;
            var result = await Mutation<EmptyCartResponse>(mutation, new
            {
                cart_id = cartId
            });

            return result?.Data.EmptyCart;
        }

        public async Task<RmpCart> AddTeamCartItem(string cartId, AssetId assetId, TeamId teamId)
        {
            var mutation = MotionLibrarySchema.Mutations.AddTeamCartItem;
            var result = await Mutation<AddTeamCartItemResponse>(mutation, new
            {
                cart_id = cartId,
                asset_id = assetId,
                team_id = teamId,
            });

            return result?.Data.AddTeamCartItem;
        }

        public async Task<RmpCart> RemoveCartItem(string cartId, AssetId assetId)
        {
            var mutation = MotionLibrarySchema.Mutations.RemoveCartItem;
            var result = await Mutation<RemoveCartItemResponse>(mutation, new
            {
                cart_id = cartId,
                asset_id = assetId
            });

            return result?.Data.RemoveCartItem;
        }

        public async Task<RmpOrder> CheckoutTeamCart(TeamId teamId, string cartId)
        {
            // The checkout input is built as a typed object with the client fixed to "STUDIO". It
            // is then wrapped as a single variable named input, unlike the flat variables of the
            // other calls.
            var input = new RmpCheckoutInput
            {
                team_id = teamId,
                cart_id = cartId,
                client = "STUDIO"
            };

            var mutation = MotionLibrarySchema.Mutations.CheckoutV2;
            var result = await Mutation<CheckoutV2Response>(mutation, new
            {
                input
            });

            return result?.Data.CheckoutV2;
        }

        public async Task<RmpCart> CreateTeamCart(TeamId teamId)
        {
            var mutation = MotionLibrarySchema.Mutations.CreateTeamCart;
            var result = await Mutation<CreateTeamCartResponse>(mutation, new
            {
                team_id = teamId
            });

            return result?.Data.CreateTeamCart;
        }

        public Task<bool> SubscribeToTeamCartCheckout(TeamId teamId, Action<RmpOrder> handler)
        {
            // The subscription document is generated per team id. The handler receives only the
            // OnCheckoutTeamCart payload, not the response wrapper.
            return Subscribe<OnCheckoutTeamCartResponse>(MotionLibrarySchema.Subscriptions.OnCheckoutTeamCart(teamId), response => {
                handler(response.Data.OnCheckoutTeamCart);
            });
        }

        public Task<bool> SubscribeToTeamBalanceTopUp(TeamId teamId, Action<RmpTopUpResponse> handler)
        {
            return Subscribe<OnTopUpTeamAccountResponse>(MotionLibrarySchema.Subscriptions.OnTeamBalanceTopUp(teamId), response => {
                handler(response.Data.OnTopUpTeamAccount);
            });
        }

        public void UnsubscribeToTeamCartCheckout(TeamId teamId)
        {
            // Rebuilds the same document from the team id to identify the subscription. The team
            // id must therefore match the one passed to SubscribeToTeamCartCheckout.
            Unsubscribe(MotionLibrarySchema.Subscriptions.OnCheckoutTeamCart(teamId));
        }

        public void UnsubscribeToTeamBalanceTopUp(TeamId teamId)
        {
            // Pairs with SubscribeToTeamBalanceTopUp the same way and needs the same team id.
            Unsubscribe(MotionLibrarySchema.Subscriptions.OnTeamBalanceTopUp(teamId));
        }

        public string GetPublisherBannerUrl(string orgId)
        {
            // Appends the org id and a fixed file name to the publisher CDN base; for org id "abc"
            // the path ends in "/abc/banner.jpg". The org id is inserted as given, without
            // escaping.
            return new UriBuilder(JalvorixUrls.GetMotionLibraryPublisherCdnUrl(_env) + $"/{orgId}/banner.jpg")
                .ToString();
        }

        public string GetPublisherLogoUrl(string orgId)
        {
            return new UriBuilder(JalvorixUrls.GetMotionLibraryPublisherCdnUrl(_env) + $"/{orgId}/logo.jpg")
                .ToString();
        }

        public string GetMLAssetUrl(AssetId assetId)
        {
            // The full asset sits under a "/full/" segment of the preview CDN.
            // GetMLAssetPreviewUrl uses the same base without that segment, and both end in
            // ".asset".
            return new UriBuilder(
                $"{JalvorixUrls.GetMotionLibraryPreviewCdnUrl(_env)}/full/{assetId}.asset")
                .ToString();
        }

        public string GetMLAssetPreviewUrl(AssetId assetId)
        {
            return new UriBuilder(
                $"{JalvorixUrls.GetMotionLibraryPreviewCdnUrl(_env)}/{assetId}.asset")
                .ToString();
        }

        public string GetMLAssetThumbnailUrl(AssetId assetId)
        {
            // Thumbnails come from a separate CDN base and end in ".jpg".
            return new UriBuilder(
                $"{JalvorixUrls.GetMotionLibraryThumbnailCdnUrl(_env)}/{assetId}.jpg")
                .ToString();
        }
    }
}
