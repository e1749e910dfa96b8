/*
 * Result of a team balance top-up: the top-up record with its payment intent, amount and status, a
 * client secret, and the new USD balance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models
{
    public class RmpTopUpResponse
    {
        public RmpTeamBalanceTopUp top_up { set; get; }
        public TeamId team_id { set; get; }
        public string client_secret { set; get; }
        public double new_balance_usd { set; get; }
    }

    public class RmpTeamBalanceTopUp
    {
        public TeamId team_id { set; get; }
        public string payment_intent { set; get; }
        public int amount_usd { set; get; }
        public TopUpStatus status { set; get; }
        public long created_at { set; get; }
    }
}
