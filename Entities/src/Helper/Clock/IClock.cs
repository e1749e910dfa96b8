using System;

namespace Entities.Helper.Clock
{
    /// <summary>
    /// A clock that ticks a given number of times per second once started.
    /// </summary>
    public interface IClock : IDisposable
    {
        float playbackSpeedMultiplier { get; set; }

        bool isPaused { get; }

        bool isRunning { get; }

        event Action<ClockInfo> onClockTick;

        void Initialize(float ticksPerSecond);

        void Start();

        void Pause();

        void Stop();
    }
}
