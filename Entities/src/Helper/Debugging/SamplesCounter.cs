using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Entities.Helper.Debugging
{
    /// <summary>
    /// Estimates a hit rate. Rate work happens only once the counter reaches targetValue, so very
    /// low traffic is never measured.
    /// </summary>
    public class SamplesCounter
    {
        private const int DEFAULT_TARGET_RATE = 100;
        private const int BUFFER_SIZE = 3;
        /// <summary>
        /// Averages the three most recent per-second rates with equal weight.
        /// </summary>
        private const double ONE_SECOND_RATE_WEIGHT = 1d/BUFFER_SIZE;


        //1d sampling buffer used to average out the counters, exposing the 'counters per second' as a value
        private double[] ratePerSecond = new double[BUFFER_SIZE];
        private int rateNdx = 0;

        //1m sampling buffer used to calculate the number of counters per minute and the quality of the sampled values
        private int counterPerSecond = 0;
        private double ratePerMinute = 0;
        private double counterPerMinute = 0;

        private long lastTicksPerSecond = 0;
        private long lastTicksPerMinute = 0;


        //GET - counters per second averaged out over a second
        public int rate {
            get { return GetRatePerSecond(); }
        }

        //GET & SET - the sampling quality percentage, bases off of how close the raw sample data is to the target value
        public int quality { get; private set; } = DEFAULT_TARGET_RATE;

        //GET & SET - the sampling target value, used for 1min average as well as calculating sampling quality
        public int targetValue { get; private set; } = DEFAULT_TARGET_RATE;
        
        private object updateLock = new object();

        // Constructor
        public SamplesCounter(int targetValue = DEFAULT_TARGET_RATE)
        {
            lastTicksPerSecond = Stopwatch.GetTimestamp();
            lastTicksPerMinute = Stopwatch.GetTimestamp();

            this.targetValue = targetValue;
            Reset();
        }

        // Sets the target value for the sampling, in which all quality calculations will be based off of
        public void SetTargetValueRate(int targetValue) => this.targetValue = targetValue;

        // Tracks 1 more sample hit
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Increment()
        {
            IncrementBy(1);
        }

        // Tracks [value] more sample hits
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementBy(int value)
        {
            // The atomic add makes concurrent increments safe without taking the lock on every
            // hit.
            int newCounterPerSecond = Interlocked.Add(ref counterPerSecond, value);

            if (newCounterPerSecond >= targetValue) {
                var ticks = Stopwatch.GetTimestamp();
                lock (updateLock) {
                    Update(newCounterPerSecond, ticks);
                }
            }
        }


        // Updates all sampling values
        private void Update(int newCounterPerSecond, long ticks)
        {
            //recalculate counters per second ( rate )
            double timePassed = (double)(ticks - lastTicksPerSecond) / Stopwatch.Frequency;
            // An update needs more than a second to have passed, so bursts within the same second
            // keep counting up.
            if (timePassed > 1) {
                // Subtracting the amount measured, instead of setting the counter to zero, keeps
                // hits that arrived during the update.
                Interlocked.Add(ref counterPerSecond, -newCounterPerSecond);
                lastTicksPerSecond = ticks;

                double ratePerSecondCalculated = (double)newCounterPerSecond / timePassed;
                ratePerSecond[rateNdx] = ratePerSecondCalculated;
                rateNdx = (rateNdx + 1) % BUFFER_SIZE;

                // This adds up rates, not hit counts, despite the field name.
                counterPerMinute += ratePerSecondCalculated;

                //recalculate the counters per minute and the sampling quality
                double timePassedMinutes = (double)(ticks - lastTicksPerMinute) / (60d * Stopwatch.Frequency);
                // The minute figure is refreshed about every 30 seconds.
                if (timePassedMinutes > 0.5) {
                    // Example: per-second rates adding up to 3000 over 0.5 minutes gives 3000 / 30
                    // = 100.
                    Interlocked.Exchange(ref ratePerMinute, counterPerMinute / (timePassedMinutes * 60d));
                    quality = CalculateQuality();
                    lastTicksPerMinute = ticks;
                    counterPerMinute = 0;
                }
            }
        }

        // Gets the counters per second
        private int GetRatePerSecond()
        {
            Debug.Assert(
                BUFFER_SIZE == 3,
                "GetRatePerSecond is designed and optimized to be used with 3 buffer elements!"
            );
            return (int)Math.Round(
                (ratePerSecond[0]
                 + ratePerSecond[1]
                 + ratePerSecond[2]) * ONE_SECOND_RATE_WEIGHT
            );
        }

        //Gets the counters per minute
        private int GetRatePerMinute()
        {
            return (int)Math.Ceiling(ratePerMinute);
        }

        // Calculates sampling quality percentage, bases off of 1min average rate if past a 30s, otherwise use 1s average rate
        private int CalculateQuality()
        {
            if (targetValue <= 0)
                return 0;

            if (ratePerMinute > 0) {
                // Rates well above the target are halved. At 2x the target the quality shows 100,
                // and at 3x it also caps at 100.
                if (ratePerMinute > 1.5 * targetValue) {
                    return Math.Min(
                        DEFAULT_TARGET_RATE,
                        (int)Math.Ceiling(100d * ratePerMinute / (2d * targetValue))
                    );
                }

                return Math.Min(
                    DEFAULT_TARGET_RATE,
                    (int)Math.Ceiling(100d * ratePerMinute / targetValue)
                );
            }

            // Before the first minute window ends, the quality is based on the per-second average.
            return Math.Min(
                DEFAULT_TARGET_RATE,
                (int)Math.Ceiling(100d * GetRatePerSecond() / targetValue)
            );
        }

        // Resets all sampled values to INITIALIZE sampling mode
        public void Reset()
        {
            // The buffer is seeded with the target rate, so rate reports targetValue until real
            // samples replace it.
            ratePerMinute = 0;

            for (int i = 0; i < BUFFER_SIZE; i++) {
                ratePerSecond[i] = targetValue;
            }
        }

        public override string ToString()
        {
            int r = GetRatePerSecond();
            int r2 = GetRatePerMinute();
            return $"{r} n/sec ({r2} n/min, quality {quality}%)";
        }
    }
}
