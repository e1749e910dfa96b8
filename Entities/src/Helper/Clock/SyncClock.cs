/*
 * Runs the tick loop on the calling thread, so Start blocks until isRunning is cleared. Each pass
 * reports elapsed and delta seconds from Stopwatch timestamps and then sleeps for the scaled
 * interval.
 */
using System.Diagnostics;
using System.Threading;

namespace Entities.Helper.Clock
{
    internal class SyncClock : ClockBase
    {
        public override void Start()
        {
            startTimeTicks = Stopwatch.GetTimestamp();
            lastTimeTicks = startTimeTicks;
            isRunning = true;

            // Because Start does not return while this runs, the flag can only be cleared from
            // another thread or from a tick handler.
            while (isRunning)
            {
                long timeNow = Stopwatch.GetTimestamp();
                
                float deltaTimeSec = (float)(timeNow - lastTimeTicks) / Stopwatch.Frequency;
                lastTimeTicks = timeNow;
                
                float timeNowSec = (float)(timeNow - startTimeTicks) / Stopwatch.Frequency;

                RaiseOnTick(timeNowSec, deltaTimeSec);
                Thread.Sleep((int)GetScaledDeltaTimeMS());
            }
        }

        /// <summary>
        /// Pause, Stop and Dispose all just clear isRunning, and the next Start resets the elapsed
        /// time to zero.
        /// </summary>
        public override void Pause()
        {
            isRunning = false;
        }

        public override void Dispose()
        {
            isRunning = false;
        }

        public override void Stop()
        {
            isRunning = false;
        }
    }
}
