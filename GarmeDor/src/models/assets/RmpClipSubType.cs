namespace GarmeDor.models.assets
{
    public enum RmpClipSubType
    {
        Undefined,
        Motion_Clip,
        Live_Actor_Clip,
        Actor_Clip,
        Character_Clip,
        PASSIVE,

        // The names the scene API gives the same clip kinds (actor, character, motion and live
        // actor clips; anything else).
        Object = Actor_Clip,
        Skeleton = Character_Clip,
        MotionGroup = Motion_Clip,
        LiveClip = Live_Actor_Clip,
        Other = Undefined
    }
}
