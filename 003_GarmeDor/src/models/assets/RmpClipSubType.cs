namespace GarmeDor.models.assets
{
    public enum RmpClipSubType
    {
        Undefined,
        Motion_Clip,
        Live_Actor_Clip,
        Actor_Clip,
        Character_Clip,
        PASSIVE
    }
}
