using Entities.Abstractions.Generics;

namespace StudioRuntimes
{
    /// <summary>
    /// An API whose running tasks are listed, for progress display.
    /// </summary>
    public interface IProgressionAPI
    {
        EventList<StudioRuntimeTask> progressors { get; }
    }
}
