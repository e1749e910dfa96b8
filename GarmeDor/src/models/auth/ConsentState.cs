namespace GarmeDor.models.auth
{
    /// <summary>
    /// Analytics consent read from the user's attributes; Unknown means the user must be asked.
    /// </summary>
    public enum ConsentState
    {
        Unknown,
        Accepted,
        Rejected
    }
}
