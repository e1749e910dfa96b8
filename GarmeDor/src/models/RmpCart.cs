/*
 * Cart record tying a user to a list of motion assets, with an optional order id, creation and
 * update times, and an active flag.
 */
using GarmeDor.models.ValueObjects;
using System;
using System.Collections.Generic;

namespace GarmeDor.models
{
    public class RmpCart
    {
        public UserId user_id { get; set; }
        public string cart_id { get; set; }
        public string order_id { get; set; }
        public DateTime created_at { get; set; }

        public List<RmpMotionAsset> item_lines { get; set; }
        public DateTime updated_at {get;set;}
        public bool active { get;set;}
    }
}
