namespace GarmeDor.models
{
    /// <summary>
    /// An incident or maintenance notice shown to the user.
    /// </summary>
    public interface IStatusEvent
    {
        string id { get; }
        string title { get; }
        string message { get; }
        int time_start { get; }
        int time_end { get; }
    }
}
