// Stands in for the outside task-management library's ITaskScheduler: schedules ITask jobs and
// reports their start, end, cancellation and failure through the callbacks given.
using System;
using System.Threading;

namespace TaskManagement
{
    public interface ITaskScheduler : IDisposable
    {
        void ScheduleTask(ITask job, IProgress<float> progressor, CancellationTokenSource cancellationTokenSource,
            Action onTaskInitiated = null, Action onTaskCompleted = null, Action onTaskCancelled = null,
            Action<Exception> onExceptionThrown = null);
    }
}
