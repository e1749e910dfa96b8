namespace GarmeDor.models
{
    /// <summary>
    /// An order stays PENDING until its payment goes through.
    /// </summary>
    public enum RmpOrderStatus
    {
        PENDING,
        PAID,
        CANCELLED
    }
}
