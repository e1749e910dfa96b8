/*
 * Entitlement of a user or team to one item from an order, with its status kept as a raw string
 * and mapped to an enum on read.
 */
using System;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models
{
    public class RmpItemEntitlement
    {
        public UserId user_id { get; set; }
        public TeamId team_id { get; set; }
        public string item_id { get; set; }
        public string order_id { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }

        public string status { get; set; }

        public RmpEntitlementStatus EntitlementStatus
        {
            get
            {
                // Matching is exact and case-sensitive, so "paid", null or any other string yields
                // NONE.
                switch (status)
                {
                    case "PAID": return RmpEntitlementStatus.PAID;
                    case "REFUNDED": return RmpEntitlementStatus.REFUNDED;
                    default: return RmpEntitlementStatus.NONE;
                }
            }
        }
    }

}
