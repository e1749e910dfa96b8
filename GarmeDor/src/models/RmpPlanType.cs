namespace GarmeDor.models
{
    /// <summary>
    /// A team's plan as the license's "plan" field names it.
    /// </summary>
    public enum RmpPlanType
    {
        starter,
        BasicCreator
    }
}
