namespace GarmeDor.models.auth
{
    /// <summary>
    /// Backend environment the clients talk to; JalvorixUrls holds tables for the first four.
    /// </summary>
    public enum AuthEnvironment
    {
        Development,
        DevRelease,
        Staging,
        Production,
        Live,
        Test,
        TestPreview
    }
}
