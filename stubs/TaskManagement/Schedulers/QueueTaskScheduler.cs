// Stands in for the outside task-management library's QueueTaskScheduler: runs scheduled jobs one
// at a time, in the order they were scheduled, on a pool thread.
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TaskManagement.Schedulers
{
    public class QueueTaskScheduler : ITaskScheduler
    {
        private readonly ILogger _logger;
        private readonly object _lock = new object();
        private readonly CancellationTokenSource _disposeSource = new CancellationTokenSource();
        private Task _tail = Task.CompletedTask;
        private bool _disposed;

        public QueueTaskScheduler(ILogger logger)
        {
            _logger = logger.ForContext<QueueTaskScheduler>();
        }

        public void ScheduleTask(ITask job, IProgress<float> progressor, CancellationTokenSource cancellationTokenSource,
            Action onTaskInitiated = null, Action onTaskCompleted = null, Action onTaskCancelled = null,
            Action<Exception> onExceptionThrown = null)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));

            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(QueueTaskScheduler));
                _tail = _tail.ContinueWith(_ => Run(job, progressor, cancellationTokenSource, onTaskInitiated, onTaskCompleted, onTaskCancelled, onExceptionThrown),
                    CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        private void Run(ITask job, IProgress<float> progressor, CancellationTokenSource cancellationTokenSource,
            Action onTaskInitiated, Action onTaskCompleted, Action onTaskCancelled, Action<Exception> onExceptionThrown)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_disposeSource.Token, cancellationTokenSource?.Token ?? CancellationToken.None);
            var token = linked.Token;

            // A job cancelled while it waited in the queue is never started.
            if (token.IsCancellationRequested)
            {
                onTaskCancelled?.Invoke();
                return;
            }

            try
            {
                onTaskInitiated?.Invoke();
                job.ExecuteTask(progressor, token);

                if (token.IsCancellationRequested) onTaskCancelled?.Invoke();
                else onTaskCompleted?.Invoke();
            }
            catch (Exception ex) when (ex is OperationCanceledException && token.IsCancellationRequested)
            {
                _logger.Information("Task {Task} cancelled", job.GetType().Name);
                onTaskCancelled?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Task {Task} failed", job.GetType().Name);
                onExceptionThrown?.Invoke(ex);
            }
        }

        /// <summary>
        /// Cancels the running job and every queued one; queued jobs report onTaskCancelled.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _disposeSource.Cancel();
        }
    }
}
