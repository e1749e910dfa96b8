// Stands in for the motion-library search client's MotionLibraryAssetHit: one motion-library asset
// as the search service returns it.
using System.Collections.Generic;

namespace TeamSearch.models
{
    public class MotionLibraryAssetHit
    {
        public string objectID;
        public string title;
        public string organization;
        public string actor_gender;
        public bool is_looping;
        public int fps;
        public string price_category;
        public int price_eur;
        public int price_usd;
        public int start_frame;
        public int end_frame;
        public List<string> categories;
        public List<string> sub_categories;
        public List<string> basic_motions;
        public List<string> custom_tags;
    }
}
