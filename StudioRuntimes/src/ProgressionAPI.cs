/*
 * Tracks in-progress runtime work as StudioRuntimeTask entries in a shared EventList. Each helper
 * adds an entry when work begins; when the work ends, the entry is reported at 1 and then removed.
 * CreateAutoProgressingTask leaves its entry listed until FinalizeProgressionTask is called with
 * it. The ExecuteProgressionTask overloads wrap an awaited task and clean up on their own.
 */
using System;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;

namespace StudioRuntimes
{
    public class ProgressionAPI : IProgressionAPI
    {
        public EventList<StudioRuntimeTask> progressors { get; } = new EventList<StudioRuntimeTask>();

        /// <summary>
        /// The entry is added immediately and stays listed until the caller passes it to
        /// FinalizeProgressionTask.
        /// </summary>
        protected StudioRuntimeTask CreateAutoProgressingTask(string progressName, StudioRuntimeTaskId taskId, float duration)
        {
            var result = new StudioRuntimeTask(progressName, taskId, 0, duration);
            progressors.Add(result);
            return result;
        }

        protected void FinalizeProgressionTask(StudioRuntimeTask studioRuntimeTask)
        {
            studioRuntimeTask.Report(1f);
            progressors.Remove(studioRuntimeTask);
        }

        protected async Task ExecuteProgressionTask(Task task, string progressName, StudioRuntimeTaskId taskId)
        {
            StudioRuntimeTask progressor = new StudioRuntimeTask(progressName, taskId, 0, 0);
            progressors.Add(progressor);

            // The progressor is reported and removed even if the awaited task throws.
            try
            {
                await task;
            }
            finally
            {
                progressor.Report(1f);
                progressors.Remove(progressor);
            }
        }

        protected async Task<T> ExecuteProgressionTask<T>(Task<T> task, string progressName, StudioRuntimeTaskId taskId)
        {
            StudioRuntimeTask progressor = new StudioRuntimeTask(progressName, taskId, 0, 0);
            progressors.Add(progressor);

            // Cleanup in finally also runs when the awaited task faults or is canceled, and the
            // exception still reaches the caller.
            try
            {
                T result = await task;

                return result;
            }
            finally
            {
                progressor.Report(1f);
                progressors.Remove(progressor);
            }
        }
    }
}
