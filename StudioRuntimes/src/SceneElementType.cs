namespace StudioRuntimes
{
    /// <summary>
    /// Kind of a scene element as the scene tree shows it.
    /// </summary>
    public enum SceneElementType
    {
        NONE,
        ACTOR,
        CHARACTER,
        GENERIC_ENTITY,
        COIL_PRO,
        CLIP,
        LIVE_INPUT,
        FOLDER
    }
}
