/*
 * Holds the GraphQL text for each motion library request as a string. Shared field lists are built
 * from constants, nested inside one another, and spliced into queries, mutations and
 * subscriptions. Queries and mutations pass their arguments as declared $variables, so the caller
 * must send a variables object whose keys match those names. The two subscriptions instead write
 * the team id into the text itself.
 */
using GarmeDor.models.ValueObjects;

namespace GarmeDor.schemas
{
    /// <summary>
    /// GraphQL documents sent by MotionLibraryApi; the requested fields follow the response models
    /// (RmpOrganization, RmpCart, RmpOrder, RmpItemEntitlement, RmpTopUpResponse).
    /// </summary>
    public static class MotionLibrarySchema
    {
        /// <summary>
        /// Used on its own for organization results and also nested as each motion asset's
        /// organization, so an edit here changes organization, cart and order responses alike.
        /// </summary>
        private const string ORGANIZATION_FIELDS = "id name website email locations imdb isVerified services short_description isPreferredPartner short_name";
        /// <summary>
        /// item_lines in both carts and orders select exactly this list, so each line item arrives
        /// as a full motion asset with its price_category prices.
        /// </summary>
        private const string MOTION_ASSET_FIELDS = "id basic_motions categories sub_categories emotions terrains title original_title description organization{" + ORGANIZATION_FIELDS + "} duration_seconds frame_count fps isLooping loop_frame_start loop_frame_end start_frame end_frame price_category{id price_usd price_eur} updated_at actor_gender";
        private const string CART_FIELDS = "user_id cart_id order_id created_at updated_at active item_lines{" + MOTION_ASSET_FIELDS + "}";
        /// <summary>
        /// Differs from the cart list by adding team_id, invoice_no, payment_id and status and by
        /// dropping cart_id and active.
        /// </summary>
        private const string ORDER_FIELDS = "user_id team_id order_id invoice_no payment_id created_at updated_at status item_lines{" + MOTION_ASSET_FIELDS + "}";
        private const string TOP_UP_FIELDS = "team_id client_secret new_balance_usd top_up{team_id payment_intent amount_usd status created_at}";

        public static class Queries
        {
            /// <summary>
            /// Every operand is a constant, so the whole expression is a constant and each read
            /// returns the same text.
            /// </summary>
            public static string ListOrganizations => @"query ListOrganizations{ListOrganizations{" + ORGANIZATION_FIELDS + "}}";
            public static string GetOrganization => @"query GetOrganization($id:ID!){GetOrganization(id:$id){" + ORGANIZATION_FIELDS + "}}";
            /// <summary>
            /// No selection set follows, which GraphQL allows only for scalar results, so the reply
            /// is read as a single value rather than an object; GetTeamAccountBalance works the
            /// same way.
            /// </summary>
            public static string DownloadFreeMotionAsset => @"query DownloadFreeMotionAsset($asset_id:ID!){DownloadFreeMotionAsset(asset_id:$asset_id)}";
            public static string DownloadTeamMotionAsset => @"query DownloadTeamMotionAsset($team_id:ID!,$asset_id:ID!){DownloadTeamMotionAsset(team_id:$team_id,asset_id:$asset_id)}";
            public static string GetTeamAccountBalance => @"query GetTeamAccountBalance($team_id:ID!){GetTeamAccountBalance(team_id:$team_id)}";
            public static string ListTeamItemEntitlements => @"query ListTeamItemEntitlements($team_id:ID!){ListTeamItemEntitlements(team_id:$team_id){user_id team_id item_id order_id created_at updated_at status}}";
            public static string GetUserTeamCart => @"query GetUserTeamCart($team_id:ID!){GetUserTeamCart(team_id:$team_id){" + CART_FIELDS + "}}";
        }

        public static class Mutations
        {
            public static string CreateTeamCart => @"mutation CreateTeamCart($team_id:ID!){CreateTeamCart(team_id:$team_id){" + CART_FIELDS + "}}";
            public static string AddTeamCartItem => @"mutation AddTeamCartItem($cart_id:ID!,$asset_id:ID!,$team_id:ID!){AddTeamCartItem(cart_id:$cart_id,asset_id:$asset_id,team_id:$team_id){" + CART_FIELDS + "}}";
            public static string RemoveCartItem => @"mutation RemoveCartItem($cart_id:ID!,$asset_id:ID!){RemoveCartItem(cart_id:$cart_id,asset_id:$asset_id){" + CART_FIELDS + "}}";
            public static string EmptyCart => @"mutation EmptyCart($cart_id:ID!){EmptyCart(cart_id:$cart_id){" + CART_FIELDS + "}}";
            public static string DeleteCart => @"mutation DeleteCart($cart_id:ID!){DeleteCart(cart_id:$cart_id){" + CART_FIELDS + "}}";
            /// <summary>
            /// All checkout arguments travel in one $input variable of type CheckoutInput, and the
            /// result uses the order fields, not the cart fields.
            /// </summary>
            public static string CheckoutV2 => @"mutation CheckoutV2($input:CheckoutInput!){CheckoutV2(input:$input){" + ORDER_FIELDS + "}}";
        }

        /// <summary>
        /// The team id is part of the text, so unsubscribing rebuilds the same string from it.
        /// </summary>
        public static class Subscriptions
        {
            /// <summary>
            /// The id is added through its ToString between literal double quotes, written doubled
            /// inside the verbatim string, so an id printing as abc yields
            /// OnCheckoutTeamCart(team_id:"abc").
            /// </summary>
            public static string OnCheckoutTeamCart(TeamId teamId) => @"subscription OnCheckoutTeamCart{OnCheckoutTeamCart(team_id:""" + teamId + @"""){" + ORDER_FIELDS + "}}";
            public static string OnTeamBalanceTopUp(TeamId teamId) => @"subscription OnTopUpTeamAccount{OnTopUpTeamAccount(team_id:""" + teamId + @"""){" + TOP_UP_FIELDS + "}}";
        }
    }
}
