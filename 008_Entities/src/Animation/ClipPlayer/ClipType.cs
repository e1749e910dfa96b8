namespace Entities.Animation.ClipPlayer
{
    /// <summary>
    /// Kind of a clip player
    /// </summary>
    public enum ClipType
    {
        ANIMATION_CLIP,
        CLIP_GROUP,
        GROUP_ASSET
    }
}
