namespace Entities.Character.Humanoid
{
    /// <summary>
    /// The body parts a humanoid mapping is split into; NONE is no part.
    /// </summary>
    public enum HumanBodyPartIndex
    {
        NONE,
        HIPS,
        SPINE,
        NECK,
        HEAD,
        LEFTHAND,
        RIGHTHAND,
        LEFTLEG,
        RIGHTLEG,
        LEFTHANDTHUMB,
        LEFTHANDINDEX,
        LEFTHANDMIDDLE,
        LEFTHANDRING,
        LEFTHANDPINKY,
        RIGHTHANDTHUMB,
        RIGHTHANDINDEX,
        RIGHTHANDMIDDLE,
        RIGHTHANDRING,
        RIGHTHANDPINKY
    }
}
