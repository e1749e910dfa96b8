using BeldaRel.models;
using GarmeDor.models.ValueObjects;

namespace BeldaRel {
    
    /*
     * This is a model of the StudioUser with all 
     * user facing properties that are required to expose
     * for the purpose of using something like user 
     * profile or users list in general.
     */
    public class StudioAppUser {
        private StudioUser _user ;
        public string username { get; }
        public UserId userId { get; }

        /// <summary>
        /// Keeps the wrapped user, but username and userId are copied once here, so later name
        /// changes on the StudioUser do not show up in this view.
        /// </summary>
        public StudioAppUser(StudioUser user) {
            _user = user;

            username = user.displayName;
            userId = user.userId;
        }

        /// <summary>
        /// Returns the raw user id value, which suits lists that key users by id.
        /// </summary>
        public override string ToString() {
            return this.userId.Value;
        }
    }
    
}
