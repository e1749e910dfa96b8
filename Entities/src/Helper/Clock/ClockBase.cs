/*
 * Shared state and timing math for clocks that raise ClockInfo ticks. Subclasses set the start and
 * last timestamps, call RaiseOnTick on each pass and then wait the scaled interval. Initialize
 * sets the tick rate and calls Stop.
 */
using System;

namespace Entities.Helper.Clock 
{
    public abstract class ClockBase : IClock, IDisposable
    {
        protected long startTimeTicks { get; set; } = 0;
        protected long lastTimeTicks { get; set; } = 0;

        public float playbackSpeedMultiplier { get; set; } = 1f;
        public bool isPaused { get; protected set; }

        public abstract void Start();
        public abstract void Pause();
        public abstract void Stop();

        public abstract void Dispose();

        public event Action<ClockInfo> onClockTick;

        public bool isRunning { get; protected set; }

        protected float ticksPerSecond { get; set; }

        protected float GetDeltaTimeMS()
        {
            // A tick rate of zero gives no wait instead of a division by zero; 60 ticks per second
            // gives about 16.67 ms.
            if (ticksPerSecond == 0) return 0;

            return 1000f / ticksPerSecond;
        }

        protected float GetScaledDeltaTimeMS()
        {
            if (playbackSpeedMultiplier == 0) return 0;

            // Speed 2 halves the interval, from 16.67 to 8.33 ms; speed 0 returns 0 instead of an
            // infinite wait.
            return GetDeltaTimeMS() / playbackSpeedMultiplier;
        }

        public void Initialize(float ticksPerSecond)
        {
            this.ticksPerSecond = ticksPerSecond;
            Stop();
        }

        protected void RaiseOnTick(float currentTimeSec, float deltaTimeSec)
        {
            onClockTick?.Invoke(new ClockInfo(currentTimeSec, deltaTimeSec));
        }
    }
}
