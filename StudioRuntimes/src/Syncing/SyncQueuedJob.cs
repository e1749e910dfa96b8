/*
 * Lets the sync queue signal when a request finishes: callers await EnqueuedTask, and whichever of
 * SetResult or SetException comes first decides the outcome, while later calls are ignored.
 */
using System;
using System.Threading.Tasks;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Completion of one queued sync request; EnqueuedTask ends when the queue has processed it.
    /// </summary>
    public class SyncQueuedJob
    {
        /// <summary>
        /// Shared job that is already finished, so awaiting its task returns at once.
        /// </summary>
        public static readonly SyncQueuedJob s_completedJob = CreateCompleted();

        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not run inline on the thread
        /// that calls SetResult.
        /// </summary>
        private readonly TaskCompletionSource<bool> _completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task EnqueuedTask => _completionSource.Task;

        public void SetResult() => _completionSource.TrySetResult(true);

        public void SetException(Exception exception) => _completionSource.TrySetException(exception);

        private static SyncQueuedJob CreateCompleted()
        {
            var job = new SyncQueuedJob();
            job.SetResult();
            return job;
        }
    }
}
