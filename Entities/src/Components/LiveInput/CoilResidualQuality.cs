namespace Entities.Components.LiveInput
{
    /// <summary>
    /// Quality of the Coil Pro signal a glove sees, from its EMF residual. A lower value is better
    /// quality, so the members compare in that order.
    /// </summary>
    public enum CoilResidualQuality
    {
        GOOD,
        MEDIUM,
        BAD,
        INVALID
    }
}
