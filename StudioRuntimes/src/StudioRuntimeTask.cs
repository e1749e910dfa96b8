using System;
using System.Threading.Tasks;
using System.Threading;
using Serilog;
using Entities.Abstractions.Helper;

namespace StudioRuntimes
{
    /// <summary>
    /// Progress only moves forward and is capped at 1; a task created with an expected duration
    /// advances itself on a background loop until it reaches 1 or the duration elapses.
    /// </summary>
    public class StudioRuntimeTask : IProgress<float>
    {
        private const int AUTO_PROGRESS_UPDATE_INTERVAL = 33; // ~ 30 updates / sec
        private const float AUTO_PROGRESS_RELATIVE_PROGRESS = 0.01f;
        private readonly int _expectedDuration;
        private CancellationTokenSource _autoProgressCancellationSource;
        private readonly ILogger _logger;
        public event EventHandler<float> onProgressChanged;
        public string Title { get; private set; }
        public float CurrentProgress { get; private set; }
        public StudioRuntimeTaskId StudioRuntimeTaskId { get; private set; }

        public StudioRuntimeTask(string title, StudioRuntimeTaskId? taskId = null, float initialProgress = 0f, float expectedDurationSec = 0f)
        {
            _logger = Logger.GetLogger<StudioRuntimeTask>();
            Title = title;
            StudioRuntimeTaskId = taskId ?? default;
            CurrentProgress = initialProgress;
            _expectedDuration = (int)(expectedDurationSec * 1000);
            if (_expectedDuration > 0) StartAutoProgress();
        }
        /// <summary>
        /// Reports a[n incremental] progress to platform.
        /// </summary>
        public void Report(float value)
        {
            // Clamping with CurrentProgress as the lower bound makes lower reports keep the
            // current value, so progress never goes backwards; e.g. at 0.5, Report(0.3) leaves
            // 0.5.
            CurrentProgress = (float)Math.Round(Math.Clamp(value, CurrentProgress, 1f), 2); // 2 precision is enough if per pixel update on the application.
            if (CurrentProgress >= 1f) _autoProgressCancellationSource?.Cancel();
            // Listeners receive the clamped and rounded CurrentProgress, not the raw reported
            // value.
            onProgressChanged?.Invoke(this, CurrentProgress);
        }

        /// <summary>
        /// Reports a[n incremental] progress to platform, with an updated task title. 
        /// </summary>
        /// <param name="progress">Progress value between 0-1</param>
        /// <param name="title">Updated title to be shown as main text in progress bar.</param>
        public void Report(float progress, string title)
        {
            if (!string.IsNullOrWhiteSpace(title)) Title = title;
            Report(progress);
        }

        private void StartAutoProgress()
        {
            if (_expectedDuration <= 0) throw new InvalidOperationException($"Cannot auto-start progression on a task with expected duration of {_expectedDuration} sec. Needs to be above 0.");
            // The token source cancels itself once the expected duration has passed, which ends
            // the loop even if progress never reaches 1.
            _autoProgressCancellationSource = new CancellationTokenSource(_expectedDuration);
            _ = Task.Run(async () =>
            {
                var duration = 0f;
                while (!_autoProgressCancellationSource.Token.IsCancellationRequested && duration <= _expectedDuration)
                {
                    await Task.Delay(AUTO_PROGRESS_UPDATE_INTERVAL);
                    duration += AUTO_PROGRESS_UPDATE_INTERVAL;
                    // Each tick reports the elapsed share of the expected duration, so progress
                    // reaches 1 as the expected duration elapses.
                    Report(duration / _expectedDuration);
                }
            });
        }
    }
}
