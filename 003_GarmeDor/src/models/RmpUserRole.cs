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
        Viewer
    }
}
