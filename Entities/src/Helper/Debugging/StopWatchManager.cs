/*
 * Keeps stopwatches keyed by int, with string keys reduced to their hash code, and records per-key
 * statistics in small ring buffers. BeginStopwatch creates the entry if needed and restarts its
 * watch. EndStopwatch stops the watch, stores the elapsed milliseconds in an eight-slot duration
 * ring and counts hits per second in a second eight-slot array. GetAverageTime and
 * GetHitsPerSecond read those arrays and return 0 for unknown keys. The shared instance holds a
 * single dictionary for all callers.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities.Helper.Debugging
{
    public class StopwatchEntry
    {
        public Stopwatch stopwatch { get; private set; }
        public int numberOfHits { get; set; }
        /// <summary>
        /// Ring of the last eight durations in whole milliseconds; slots not yet written stay 0.
        /// </summary>
        public long[] averageTime { get; private set; }
        public long lastTimeStamp { get; set; }
        /// <summary>
        /// Slot 0 counts hits in the open one-second window; slots 1 to 7 hold the counts of closed
        /// windows.
        /// </summary>
        public int[] hitsPerMinute { get; private set; }

        public StopwatchEntry(
            Stopwatch stopwatch,
            int numberOfHits,
            long[] averageTime,
            long lastTimeStamp,
            int[] hitsPerMinute)
        {
            this.stopwatch = stopwatch;
            this.numberOfHits = numberOfHits;
            this.averageTime = averageTime;
            this.lastTimeStamp = lastTimeStamp;
            this.hitsPerMinute = hitsPerMinute;
        }

        public long GetAverageTime()
        {
            long avg = 0;
            int n = averageTime.Length;

            for (int i = 0; i < n; ++i) {
                avg += averageTime[i];
            }

            // Always divides by the buffer length, so before eight hits the unwritten zero slots
            // count; e.g. two hits of 40 ms give 80 / 8 = 10, truncated by integer division.
            return avg / n;
        }

        public int GetHitsPerSecond()
        {
            int n = hitsPerMinute.Length;
            int validSec = 0;
            int totalHits = 0;

            // Starts at 1 to skip the open window in slot 0 and ignores empty slots; e.g. closed
            // windows of 30 and 50 with zeros elsewhere give 80 / 2 = 40.
            for (int i = 1; i < n; ++i) {
                if (hitsPerMinute[i] == 0)
                    continue;

                ++validSec;
                totalHits += hitsPerMinute[i];
            }

            if (validSec == 0)
                return 0;

            return totalHits / validSec;
        }
    }

    public class StopWatchManager
    {
        internal readonly Dictionary<int, StopwatchEntry> entries = new Dictionary<int, StopwatchEntry>();
        private const int NUMBER_OF_SAMPLES = 8;
        public static readonly StopWatchManager instance = new StopWatchManager();

        public StopWatchManager() { }

        /// <summary>
        /// String keys become their hash code, so they share entries with the int overloads.
        /// </summary>
        public Stopwatch GetOrCreateWatch(string key) => GetOrCreateWatch(key.GetHashCode());

        /// <summary>
        /// Returns the entry's watch without starting or resetting it.
        /// </summary>
        public Stopwatch GetOrCreateWatch(int key)
        {
            if (!entries.ContainsKey(key)) {
                entries.Add(key, new StopwatchEntry(new Stopwatch(), 0, new long[NUMBER_OF_SAMPLES], 0, new int[NUMBER_OF_SAMPLES]));
            }

            var entry = entries[key];
            return entry.stopwatch;
        }

        public Stopwatch BeginStopwatch(int key)
        {
            if (!entries.ContainsKey(key)) {
                entries.Add(key, new StopwatchEntry(new Stopwatch(), 0, new long[NUMBER_OF_SAMPLES], 0, new int[NUMBER_OF_SAMPLES]));
            }

            var entry = entries[key];
            entry.stopwatch.Restart();
            return entry.stopwatch;
        }

        public StopwatchEntry EndStopwatch(int key)
        {
            // Ending an unknown key returns null and changes nothing.
            if (!entries.TryGetValue(key, out StopwatchEntry entry))
                return null;

            entry.stopwatch.Stop();
            var currentTicks = Stopwatch.GetTimestamp();

            entry.numberOfHits++;
            // The count is incremented first, so the first hit lands in slot 1 and the ring wraps
            // every eight hits.
            entry.averageTime[entry.numberOfHits % NUMBER_OF_SAMPLES] = entry.stopwatch.ElapsedMilliseconds;

            //update hits per seconds
            entry.hitsPerMinute[0]++;
            // Closes the window once more than one second of timestamp ticks has passed since the
            // last close; lastTimeStamp starts at 0, so the first call always closes one.
            if (currentTicks - entry.lastTimeStamp > Stopwatch.Frequency)
            {
                // The slot is numberOfHits % 7 + 1, always 1 to 7; e.g. hit 9 writes slot 3. The
                // slot follows the hit count, not a window index.
                entry.hitsPerMinute[entry.numberOfHits % (NUMBER_OF_SAMPLES - 1) + 1] = entry.hitsPerMinute[0];
                entry.hitsPerMinute[0] = 0;
                entry.lastTimeStamp = currentTicks;
            }

            return entry;
        }

        public long GetAverageTime(string key) => GetAverageTime(key.GetHashCode());

        public long GetAverageTime(int key)
        {
            if (!entries.TryGetValue(key, out StopwatchEntry entry))
                return 0;

            return entry.GetAverageTime();
        }

        public int GetHitsPerSecond(string key) => GetHitsPerSecond(key.GetHashCode());

        public int GetHitsPerSecond(int key)
        {
            if (!entries.TryGetValue(key, out StopwatchEntry entry))
                return 0;

            return entry.GetHitsPerSecond();
        }

    }
}
