namespace GarmeDor.models
{
    /// <summary>
    /// Kind of a team preset, sent and read by name.
    /// </summary>
    public enum RmpPresetType
    {
        ACTOR_PROFILE,
        EXPORT_OPTIONS,
        FACE_FILTERS
    }
}
