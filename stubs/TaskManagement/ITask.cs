// Stands in for the outside task-management library's ITask: a job a scheduler runs.
using System;
using System.Threading;

namespace TaskManagement
{
    public interface ITask
    {
        void ExecuteTask(IProgress<float> progressor, CancellationToken cancellationToken);
    }
}
