namespace GarmeDor.models
{
    /// <summary>
    /// What a backend event did, as RmpOperationExt.ToOperation maps the operation strings.
    /// </summary>
    public enum RmpOperation
    {
        Undefined,
        Create,
        Update,
        Delete
    }
}
