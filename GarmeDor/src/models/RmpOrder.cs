/*
 * Order record for a user and team, with invoice and payment ids, purchased motion assets and a
 * status.
 */
using GarmeDor.models.ValueObjects;
using System;
using System.Collections.Generic;

namespace GarmeDor.models
{
    public class RmpOrder
    {
        public UserId user_id { get; set; }
        public TeamId team_id { get; set; }
        public string order_id { get; set; }
        public string invoice_no { get; set; }
        public string payment_id { get; set; }
        public DateTime created_at { get; set; }

        public List<RmpMotionAsset> item_lines { get; set; }
        public DateTime updated_at { get; set; }
        public RmpOrderStatus status { get; set; }
        /// <summary>
        /// item_lines starts null; call this before adding lines, and note it replaces any existing
        /// list.
        /// </summary>
        public void CreateItemLinesList()=>item_lines = new List<RmpMotionAsset>();
    }
}
