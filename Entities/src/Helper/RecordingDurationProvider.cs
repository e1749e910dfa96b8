/*
 * Base for recording-duration calculators. StartRecording notes the Stopwatch tick count and
 * reference start, and clears the per-action table, so live actions must be registered after it.
 * RegisterLiveActionStart stores each action's latest system time in seconds plus its hardware
 * time. StopRecording reads the same timestamps again as stop times. Subclasses compute duration;
 * the base only sets it to zero.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Entities.Abstractions.Helper;
using Entities.Animation.Actions.LiveActions;
using Entities.Persistence;
using EntityTypes;
using Serilog;

namespace Entities.Helper
{
    public abstract class RecordingDurationProvider
    {
        /// <summary>
        /// Holds start and stop pairs on two clocks for one live action. The duration properties
        /// subtract them on each read.
        /// </summary>
        protected class LiveActionTimeInfo
        {
            public TimeLong systemStartTime;
            public TimeLong hardwareStartTime;

            public TimeLong systemStopTime;
            public TimeLong hardwareStopTime;

            public TimeLong systemTimeDuration => systemStopTime - systemStartTime;
            public TimeLong hardwareTimeDuration => hardwareStopTime - hardwareStartTime;

            public LiveActionTimeInfo(TimeLong systemStartTime, TimeLong hardwareStartTime)
            {
                this.systemStartTime = systemStartTime;
                this.hardwareStartTime = hardwareStartTime;
            }

            public void SetStopTimes(TimeLong systemStopTime, TimeLong hardwareStopTime)
            {
                this.systemStopTime = systemStopTime;
                this.hardwareStopTime = hardwareStopTime;
            }
        }

        /// <summary>
        /// Raw Stopwatch ticks, not seconds. Subclasses divide by Stopwatch.Frequency.
        /// </summary>
        public long recordingSystemStart { get; private set; } = 0;

        public TimeLong duration { get; protected set; } = TimeLong.zero;
        public TimeLong referenceStartTime { get; protected set; }
        public TimeLong referenceStopTime { get; protected set; }

        protected readonly Dictionary<BaseLiveAction, LiveActionTimeInfo> actionTimes;

        private readonly ILogger _logger;

        protected RecordingDurationProvider()
        {
            duration = TimeLong.zero;

            actionTimes = new Dictionary<BaseLiveAction, LiveActionTimeInfo>();

            referenceStartTime = TimeLong.zero;
            referenceStopTime = TimeLong.zero;

            _logger = Logger.GetLogger<RecordingDurationProvider>();
        }

        public void RegisterLiveActionStart(BaseLiveAction liveAction)
        {
            // A repeat registration is logged and ignored, so the first recorded start times stay.
            if (actionTimes.ContainsKey(liveAction))
            {
                _logger.Error("[RecordingDurationProvider] liveAction " + (liveAction?.name ?? "empty") +
                              " is already has been added");
                return;
            }

            // Converts ticks to seconds. For example, 5,000,000 ticks at a frequency of 10,000,000
            // is 0.5 s.
            var systemStartTime = ((double)liveAction.LastSystemTimestamp / (double)Stopwatch.Frequency);
            var liveActionTimeInfo = new LiveActionTimeInfo(new TimeLong(systemStartTime), liveAction.LastHardwareTimestamp);
            actionTimes.Add(liveAction, liveActionTimeInfo);
        }

        public virtual void StartRecording(World world, TimeLong referenceStartTime)
        {
            recordingSystemStart = Stopwatch.GetTimestamp();
            this.referenceStartTime = referenceStartTime;

            // Clearing here drops any registrations made before this recording started.
            actionTimes.Clear();
        }

        public virtual void StopRecording(TimeLong referenceStopTime)
        {
            this.referenceStopTime = referenceStopTime;

            // after stop recording; LastTimestamp will be updated again - we have to update data, and store stopTime values
            foreach (var pair in actionTimes)
            {
                var liveAction = pair.Key;
                var info = pair.Value;

                // Converted to seconds the same way as in RegisterLiveActionStart, so start and
                // stop system times share a unit.
                var systemStopTime = ((double)liveAction.LastSystemTimestamp / (double)Stopwatch.Frequency);
                info.SetStopTimes(new TimeLong(systemStopTime), liveAction.LastHardwareTimestamp);
            }
        }

        public override string ToString()
        {
            // Prints the duration, which stays zero until a subclass sets it.
            return duration.ToString();
        }
    }
}
