/*
 * Image URL of a user's avatar, keyed by user id.
 */
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models
{
    public class RmpUserAvatar
    {
        public UserId user_id { get; set; }
        public string image_url { get; set; }
    }
}
