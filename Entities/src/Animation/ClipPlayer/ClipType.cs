namespace Entities.Animation.ClipPlayer
{
    /// <summary>
    /// Kind of a clip player
    /// </summary>
    public enum ClipType
    {
        ANIMATION_CLIP,
        CLIP_GROUP,
        // Another name of a clip group (StudioSceneHelper.IsGroupAsset asks for it): one kind, one value.
        GROUP_ASSET = CLIP_GROUP
    }
}
