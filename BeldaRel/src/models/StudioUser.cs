/*
 * User model holding the id, name, email, avatar and role. Setting the role recomputes four
 * permission flags and raises onRoleUpdated. Replacing the avatar raises onAvatarUpdated. Built
 * from an RmpUser, the role is applied. Built from a UserSession, the role stays UNDEFINED, so
 * every flag stays false.
 */
using System;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;

namespace BeldaRel.models {
    public class StudioUser {
        public event EventHandler onAvatarUpdated;
        public event EventHandler onRoleUpdated;

        /// <summary>
        /// UNDEFINED is the starting role, which leaves all permission flags false.
        /// </summary>
        private RmpUserRole _role = RmpUserRole.UNDEFINED;
        public UserId userId { get; private set; }
        public string firstName { get; private set; }
        public string lastName { get; private set; }
        public string displayName { get; private set; }
        public string email { get; private set; }
        public bool isAdmin { get; private set; } = false;

        public bool canCreate { get; private set; } = false;
        
        public bool canAddToTeamBalance { get; private set; } = false;
        public bool canUseTeamBalance { get; private set; } = false;

        public byte[] avatarByteArray { get; private set; }

        public RmpUserRole role {
            get => _role;
            // ADMIN and TEAM_ADMIN get all four flags; USER gets canCreate and canUseTeamBalance;
            // PREVIEW_USER gets only canUseTeamBalance; any other role gets none. The event fires
            // on every set, even when the role is unchanged.
            set {
                _role = value;
                isAdmin = _role == RmpUserRole.ADMIN || _role == RmpUserRole.TEAM_ADMIN;
                canCreate = _role == RmpUserRole.ADMIN || _role == RmpUserRole.TEAM_ADMIN || _role == RmpUserRole.USER;
                canAddToTeamBalance = _role == RmpUserRole.ADMIN || _role == RmpUserRole.TEAM_ADMIN;
                canUseTeamBalance = _role == RmpUserRole.ADMIN || _role == RmpUserRole.TEAM_ADMIN || _role == RmpUserRole.USER || _role == RmpUserRole.PREVIEW_USER;
                onRoleUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        public StudioUser() {
        }

        public StudioUser(RmpUser rmpUser) : this() {
            userId = rmpUser.user_id;
            email = rmpUser.email;

            // The role setter raises onRoleUpdated here too, but no handler can be attached during
            // construction.
            role = rmpUser.UserRole;

            SetName(rmpUser.given_name, rmpUser.family_name);
        }

        public StudioUser(UserSession userSession) : this() {
            userId = userSession.userId;
            email = userSession.email;

            // The role is not set on this path, so permissions stay at their UNDEFINED defaults.
            SetName(userSession.givenName, userSession.familyName);
        }

        public void UpdateAvatar(byte[] buffer) {
            avatarByteArray = buffer;
            onAvatarUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void SetName(string firstName, string lastName) {
            this.firstName = firstName;
            this.lastName = lastName;
            // ("Sam", "") gives "Sam " trimmed to "Sam", and ("", "Lee") gives "Lee"; when both
            // names are blank the display name is "".
            displayName = HasName() ? (firstName + " " + lastName).Trim() : "";
        }

        public bool HasName() => !String.IsNullOrWhiteSpace(firstName) || !String.IsNullOrWhiteSpace(lastName);
        /// <summary>
        /// With display name "Sam Lee" the text is "Sam Lee (" followed by the user id and ")".
        /// </summary>
        public override string ToString() => $"{displayName} ({userId})";
    }
}
