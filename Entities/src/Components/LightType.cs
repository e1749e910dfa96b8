namespace Entities.Components
{
    /// <summary>
    /// The kind of light a LightComponent casts.
    /// </summary>
    public enum LightType
    {
        Directional,
        Point,
        Spot
    }
}
