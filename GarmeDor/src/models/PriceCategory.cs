namespace GarmeDor.models
{
    /// <summary>
    /// Price tier of a motion-library asset; OTHER is shown as free.
    /// </summary>
    public enum PriceCategory
    {
        OTHER,
        STANDARD
    }
}
