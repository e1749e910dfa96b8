/*
 * Raises tick events from an async loop that awaits Task.Delay between ticks, reporting seconds
 * since Start and seconds since the previous tick, both from Stopwatch timestamps.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace Entities.Helper.Clock
{
    public class AsyncClock : ClockBase
    {
        private int runId;

        public override async void Start()
        {
            startTimeTicks = Stopwatch.GetTimestamp();
            lastTimeTicks = startTimeTicks;
            isRunning = true;
            // Each Start takes a new run number; an older loop that is still awaiting its delay
            // sees a changed number and exits, so a restart leaves only one loop ticking.
            int myRun = ++runId;

            while (isRunning && myRun == runId)
            {
                long timeNow = Stopwatch.GetTimestamp();
                float deltaTimeSec = (float)(timeNow - lastTimeTicks) / Stopwatch.Frequency;
                lastTimeTicks = timeNow;
                float timeNowSec = (float)(timeNow - startTimeTicks) / Stopwatch.Frequency;

                RaiseOnTick(timeNowSec, deltaTimeSec);
                // The delay comes from the tick rate divided by the playback speed, truncated to
                // whole milliseconds.
                await Task.Delay((int)GetScaledDeltaTimeMS());
            }
        }

        public override void Dispose()
        {
            isRunning = false;
        }

        public override void Pause()
        {
            isRunning = false;
        }

        public override void Stop()
        {
            isRunning = false;
        }
    }
}
