using System;
using System.Diagnostics;

using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Helper.Debugging
{
    /// <summary>
    /// Operation Timer to keep track of Min, Max, and average durations of an operation
    /// </summary>
    public class OperationTimeTracker
    {
        private readonly Stopwatch _timer = new Stopwatch();
        
        [ExposedProperty("Label")]
        public string Label { get; private set; } = string.Empty;
        
        [ExposedProperty("Min")]
        public double Min { get; private set; } = 0;
        
        [ExposedProperty("Average")]
        public double Average { get; private set; } = 0;
        
        [ExposedProperty("Max")]
        public double Max { get; private set; } = 0;

        public OperationTimeTracker()
        {
            // Min and Max begin at opposite extremes so the first sample sets both of them.
            Reset();
        }

        public OperationTimeTracker(string label)
        {
            this.Label = label;
            Reset();
        }

        /// <summary>
        /// Reset the timer values
        /// </summary>
        public void Reset()
        {
            Min = double.MaxValue;
            Max = double.MinValue;
            Average = 0;
        }

        /// <summary>
        /// Start the time tracker
        /// </summary>
        public void Start()
        {
            _timer.Restart();
        }

        /// <summary>
        /// Stop the tracker and update all computed values
        /// </summary>
        public void Stop()
        {
            _timer.Stop();
            // The duration is in seconds.
            var duration = (double)_timer.ElapsedTicks / Stopwatch.Frequency;
            Update(duration);
        }

        /// <summary>
        /// Update the Min, Max and Average values with a new value
        /// </summary>
        /// <param name="value">The new value to use for updating all computed values</param>
        void Update(double value)
        {
            Min = Math.Min(Min, value);
            Max = Math.Max(Max, value);
            // Each new sample carries half the weight, so older samples fade away. For example,
            // after 0, 2 and 4 the average is 2.75.
            Average = 0.5 * (Average + value);
        }

        public override string ToString()
        {
            // Min still holding MaxValue means no sample has been recorded since Reset.
            if (Min == Double.MaxValue)
                return Label + " tracker is not started yet";

            return $"{Label} {Average:N4} s | max {Max:N4} s | min {Min:N4} s";
        }
    }
}
