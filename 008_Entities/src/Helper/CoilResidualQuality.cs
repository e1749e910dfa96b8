namespace Entities.Helper
{
    /// <summary>
    /// Quality of a Coil Pro signal from its residual; a lower value is a better quality.
    /// </summary>
    public enum CoilResidualQuality
    {
        GOOD,
        MEDIUM,
        BAD,
        INVALID
    }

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
