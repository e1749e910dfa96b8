namespace Entities.Animation.Layers
{
    /// <summary>
    /// How a layer's values are combined with the values below it
    /// </summary>
    public enum BlendMode
    {
        Replace,
        Additive,
        Blend
    }
}
