/*
 * Runs the tick loop on a background thread so that Start returns at once. The thread field also
 * serves as the loop's identity. Pause, Stop and Dispose clear isRunning and null that field. A
 * later Start therefore creates a fresh thread, while any earlier thread exits on its next check.
 */
using System.Diagnostics;
using System.Threading;

namespace Entities.Helper.Clock
{
    public class ThreadClock : ClockBase 
    {
        private Thread thread;

        public override void Start()
        {
            isRunning = true;
            // If a thread already exists, Start only sets isRunning and does not create a second
            // thread.
            if (thread == null) {
                thread = new Thread(Run) {
                    IsBackground = true
                };
                thread.Start();
            }
        }

        private void Run()
        {
            startTimeTicks = Stopwatch.GetTimestamp();
            lastTimeTicks = startTimeTicks;

            // Checking against the stored thread lets an old thread stop even after a new Start
            // has set isRunning back to true.
            while (isRunning && thread == Thread.CurrentThread) {
                long timeNow = Stopwatch.GetTimestamp();
                float deltaTimeSec = (float)(timeNow - lastTimeTicks) / Stopwatch.Frequency;
                lastTimeTicks = timeNow;
                float timeNowSec = (float)(timeNow - startTimeTicks) / Stopwatch.Frequency;

                RaiseOnTick(timeNowSec, deltaTimeSec);
                Thread.Sleep((int)GetScaledDeltaTimeMS());
            }
        }

        public override void Dispose()
        {
            isRunning = false;
            // Nulling the field makes the next Start create a new thread, which restarts elapsed
            // time from zero.
            thread = null;
        }

        public override void Pause()
        {
            Dispose();
        }

        public override void Stop()
        {
            Dispose();
        }
    }
}
