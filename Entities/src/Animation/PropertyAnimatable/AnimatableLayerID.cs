namespace Entities.Animation.PropertyAnimatable
{
    /// <summary>
    /// Identifies a mix layer of a property animatable
    /// </summary>
    public enum AnimatableLayerID
    {
        INVALID = -1,
        MAIN,
        ADDITIVE,
        BAKED
    }
}
