/*
 * Internal deserialization targets for motion library results: organizations, download results,
 * the team balance, entitlements, carts, checkout orders and top-ups. Each class has one settable
 * property and nothing else.
 */
using System.Collections.Generic;
using GarmeDor.models.assets;

namespace GarmeDor.models.responses
{
  /// <summary>
  /// Each wraps one motion library result under a property named after its root field, so the
  /// JSON field maps onto it by name.
  /// </summary>
  internal class ListOrganizationsResponse
  {
    public List<RmpOrganization> ListOrganizations {get; set;}
  }
  internal class GetOrganizationResponse
  {
    public RmpOrganization GetOrganization {get; set;}
  }
  internal class DownloadFreeMotionAssetResponse
  {
    /// <summary>
    /// Both download calls come back as a plain string, not a structured object.
    /// </summary>
    public string DownloadFreeMotionAsset {get; set;}
  }
  internal class DownloadTeamMotionAssetResponse
  {
    public string DownloadTeamMotionAsset {get; set;}
  }
  internal class GetTeamAccountBalanceResponse
  {
    /// <summary>
    /// A non-nullable int: if the field is absent, the property stays 0, which looks the same as an
    /// empty balance.
    /// </summary>
    public int GetTeamAccountBalance {get; set;}
  }
  internal class ListTeamItemEntitlementsResponse
  {
    public List<RmpItemEntitlement> ListTeamItemEntitlements {get; set;}
  }
  internal class GetUserTeamCartResponse
  {
    /// <summary>
    /// GetUserTeamCart through DeleteCart all carry an RmpCart; only the property name, and so the
    /// field it matches, differs.
    /// </summary>
    public RmpCart GetUserTeamCart {get; set;}
  }
  internal class CreateTeamCartResponse
  {
    public RmpCart CreateTeamCart {get; set;}
  }
  internal class AddTeamCartItemResponse
  {
    public RmpCart AddTeamCartItem {get; set;}
  }
  internal class RemoveCartItemResponse
  {
    public RmpCart RemoveCartItem {get; set;}
  }
  internal class EmptyCartResponse
  {
    public RmpCart EmptyCart {get; set;}
  }
  internal class DeleteCartResponse
  {
    public RmpCart DeleteCart {get; set;}
  }
  internal class CheckoutV2Response
  {
    public RmpOrder CheckoutV2 {get; set;}
  }
  internal class OnCheckoutTeamCartResponse
  {
    public RmpOrder OnCheckoutTeamCart {get; set;}
  }
  internal class OnTopUpTeamAccountResponse
  {
    public RmpTopUpResponse OnTopUpTeamAccount {get; set;}
  }
}
