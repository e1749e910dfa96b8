namespace GarmeDor.models.auth
{
    /// <summary>
    /// The application signing in; only Studio marks analytics opt-in and EULA at sign-up.
    /// </summary>
    public enum AuthConsumer
    {
        Studio
    }
}
