// Stands in for the outside command-line library's CommandProgressInfo: one progress report of a
// command, its progress value and the text to show.
namespace CommandLine
{
    public class CommandProgressInfo
    {
        public float Progress { get; }
        public string Message { get; }

        public CommandProgressInfo(float progress, string message)
        {
            Progress = progress;
            Message = message;
        }

        public override string ToString() => Message;
    }
}
