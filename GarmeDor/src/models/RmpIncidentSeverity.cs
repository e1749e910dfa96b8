namespace GarmeDor.models
{
    /// <summary>
    /// None marks an incident that should not be shown as active.
    /// </summary>
    public enum RmpIncidentSeverity
    {
        None,
        Minor,
        Major,
        Critical
    }
}
