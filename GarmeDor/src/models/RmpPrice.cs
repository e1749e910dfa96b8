/*
 * Price tier for an asset, giving its category and USD and EUR amounts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GarmeDor.models
{
    public class RmpPrice
    {
        public PriceCategory id { get; set; }
        public float price_usd { get; set; }
        public float price_eur { get; set; }
    }
}
