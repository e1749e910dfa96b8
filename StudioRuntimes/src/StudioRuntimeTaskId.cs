namespace StudioRuntimes
{
    /// <summary>
    /// Identifies a runtime task shown in the progress lists.
    /// </summary>
    public enum StudioRuntimeTaskId
    {
        None,
        LoadingTeams,
        SelectingTeam,
        LoadingTeamData
    }
}
