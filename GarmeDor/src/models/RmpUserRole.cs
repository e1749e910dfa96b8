namespace GarmeDor.models
{
    /// <summary>
    /// A member's role in a team, as RmpUser.UserRoleFromString maps the role strings.
    /// </summary>
    public enum RmpUserRole
    {
        Owner,
        Admin,
        Creator,
        Member,
        Viewer,
        UNDEFINED,

        // The rights' names StudioUser checks: ADMIN and TEAM_ADMIN have every right (the owner and
        // the billing admin), USER creates (a creator), PREVIEW_USER only spends team balance (a
        // member).
        ADMIN = Owner,
        TEAM_ADMIN = Admin,
        USER = Creator,
        PREVIEW_USER = Member
    }
}
