namespace Entities.Helper
{
    /// <summary>
    /// State of the Coil Pro signal a glove receives.
    /// </summary>
    public enum CoilSignalStatus
    {
        NORMAL,
        NO_SIGNAL,
        SATURATED,
        FLIP_UNDECIDED
    }
}
