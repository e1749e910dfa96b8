/*
 * Catalogue entry for one motion asset: tag lists, titles, owning organization, frame timing,
 * price category and actor gender.
 */
using System.Collections.Generic;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models
{
    public class RmpMotionAsset
    {
        public AssetId id {set;get;}
        public List<string> basic_motions { set; get; }
        public List<string> categories { set;get;}
        public List<string> sub_categories { set; get; }
        public List<string> emotions { set; get; }
        public List<string> terrains { set; get; }
        public string title { set; get; }
        public string original_title { set; get; }
        public string description {set;get;}
        public RmpOrganization organization { set; get;}
        /// <summary>
        /// Numeric timing fields default to 0, so a payload that omits them leaves 0; the lists and
        /// reference fields stay null unless supplied.
        /// </summary>
        public int duration_seconds {set;get;} = 0;
        public int frame_count {set;get;} = 0;
        public int fps {set;get;} = 0;
        public bool isLooping {set;get;} = false;
        public int loop_frame_start { set; get; } = 0;
        public int loop_frame_end { set; get; } = 0;
        public int start_frame {set;get;} = 0;
        public int end_frame {set;get;} = 0;
        public RmpPrice price_category {set;get;}
        public int updated_at {set;get;}
        public ActorGender actor_gender {set;get;}
    }
}
