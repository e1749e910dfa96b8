/*
 * Team member record whose role string is mapped to RmpUserRole, a mapping the team license
 * reuses.
 */
using GarmeDor.models.ValueObjects;

namespace GarmeDor.models
{
    public class RmpUser
    {
        public UserId user_id {get;set;}
        public string email {get;set;}
        public string role {get;set;}
        public string given_name {get;set;}
        public string family_name {get;set;}

        /// <summary>
        /// Computed on each read from role, so changing role changes this at once.
        /// </summary>
        public RmpUserRole UserRole { get { return UserRoleFromString(role);  } }

        public static RmpUserRole UserRoleFromString(string role)
        {
            // Case-sensitive exact match; BILLING_ADMIN maps to Admin, and null, lowercase or
            // unknown roles fall back to Viewer.
            switch (role)
            {
                case "OWNER":
                    return RmpUserRole.Owner;
                case "BILLING_ADMIN":
                    return RmpUserRole.Admin;
                case "CREATOR":
                    return RmpUserRole.Creator;
                case "MEMBER":
                    return RmpUserRole.Member;
                case "VIEWER":
                    return RmpUserRole.Viewer;
                default:
                    return RmpUserRole.Viewer;
            }
        }
    }
}
