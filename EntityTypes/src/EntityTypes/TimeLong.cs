/*
 * Represents time as a signed count of picosecond ticks, one trillion per second, with conversions
 * to seconds, milliseconds and frame numbers. Arithmetic with another TimeLong or a long works on
 * ticks directly, while operators taking a double go through seconds. Frame conversions use either
 * an explicit rate or a default rate held in a static field shared by all values.
 * SetDefaultFrameRateMode therefore changes the result of every later GetFrame() call without an
 * explicit rate.
 */
using System;
using System.Runtime.CompilerServices;
using MessagePack;

namespace EntityTypes
{
    [MessagePackObject]
    public struct TimeLong : ITime
    {
        /// <summary>
        /// One tick is 1e-12 s, so the long range covers about ±9.2e6 s, roughly 106 days.
        /// </summary>
        internal const double TICK_DURATION = 1e-12;
        internal const double MILLISECOND_TICK_DURATION = 1e-9;
        internal const long MILLISECONDS_TICKS = 1000000000; // 1e-3
        internal const long SECOND_TICKS = 1000000000000;

        [Key(0)]
        public long ticks;

        /// <summary>
        /// Static and shared by every TimeLong; the frame methods without an explicit rate read it.
        /// </summary>
        static TimeFrameRate defaultRate = new TimeFrameRate();

        public static void SetDefaultFrameRateMode(TimeFrameRateMode customMode, double customRate = 100.0)
        {
            defaultRate.SetFromPreset(customMode, customRate);
        }

        public static TimeFrameRateMode GetDefaultFrameRateMode() => TimeLong.defaultRate.mode;

        public static double GetDefaultFrameRate()
        {
            return TimeLong.defaultRate.rate;
        }

        public static double GetDefaultInvFrameRate()
        {
            return TimeLong.defaultRate.invRate;
        }

        public void SetTicks(long ticks)
        {
            this.ticks = ticks;
        }

        [SerializationConstructor]
        public TimeLong(long ticks)
        {
            this.ticks = ticks;
        }

        public TimeLong(TimeLong time)
        {
            this.ticks = time.GetTicks();
        }

        /// <summary>
        /// Goes through SetSecondsDouble: 2.5 s becomes 2.5e12 ticks, and values beyond about
        /// ±9.2e6 s throw ArgumentOutOfRangeException.
        /// </summary>
        public TimeLong(double seconds)
        {
            this.ticks = 0;
            this.SetSecondsDouble(seconds);
        }

        /// <summary>
        /// 150 frames at 60 fps is 2.5 s, stored as 2.5e12 ticks.
        /// </summary>
        public TimeLong(int frames, double fps)
        {
            this.ticks = 0;
            this.SetFrame(frames, fps);
        }

        public TimeLong(int frames, TimeFrameRate frameRate)
        {
            this.ticks = 0;
            this.SetFrame(frames, frameRate.rate);
        }

        public bool IsZero() => this.ticks == 0;

        public override string ToString() => $"{this.GetSecondsDouble():F2}";

        public static TimeLong operator +(TimeLong a, TimeLong b) => new TimeLong(a.ticks + b.ticks);

        /// <summary>
        /// The double is in seconds; it is converted to ticks, with the range check and rounding,
        /// before the addition.
        /// </summary>
        public static TimeLong operator +(TimeLong a, double b) => new TimeLong(a + new TimeLong(b));

        public static TimeLong operator +(TimeLong a, long b) => new TimeLong(a.ticks + b);

        public static TimeLong operator -(TimeLong a, TimeLong b) => new TimeLong(a.ticks - b.ticks);

        public static TimeLong operator -(TimeLong a, double b) => new TimeLong(a - new TimeLong(b));

        public static TimeLong operator -(TimeLong a, long b) => new TimeLong(a.ticks - b);

        /// <summary>
        /// Scales through seconds: ticks become double seconds, get multiplied, and are rounded
        /// back to ticks. The int overload multiplies the ticks exactly.
        /// </summary>
        public static TimeLong operator *(TimeLong a, double b) => new TimeLong(a.GetSecondsDouble() * b);

        public static TimeLong operator *(TimeLong a, int b) => new TimeLong(a.ticks * b);

        public static bool operator <(TimeLong a, TimeLong b) => a.ticks < b.ticks;

        public static bool operator <=(TimeLong a, TimeLong b) => a.ticks <= b.ticks;

        public static bool operator >(TimeLong a, TimeLong b) => a.ticks > b.ticks;

        public static bool operator >=(TimeLong a, TimeLong b) => a.ticks >= b.ticks;

        public static bool operator ==(TimeLong a, TimeLong b) => (a.ticks == b.ticks);

        public static bool operator !=(TimeLong a, TimeLong b) => (a.ticks != b.ticks);

        /// <summary>
        /// Comparisons with a double work in seconds, and == and != use exact floating-point
        /// equality.
        /// </summary>
        public static bool operator >(TimeLong a, double b) => (a.GetSecondsDouble() > b);

        public static bool operator <(TimeLong a, double b) => (a.GetSecondsDouble() < b);

        public static bool operator >=(TimeLong a, double b) => (a.GetSecondsDouble() >= b);

        public static bool operator <=(TimeLong a, double b) => (a.GetSecondsDouble() <= b);

        public static bool operator ==(TimeLong a, double b) => (a.GetSecondsDouble() == b);

        public static bool operator !=(TimeLong a, double b) => (a.GetSecondsDouble() != b);

        public static TimeLong Seconds(float seconds) => new TimeLong(seconds);

        public static TimeLong Seconds(double seconds) => new TimeLong(seconds);

        public static TimeLong Ticks(long ticks) => new TimeLong(ticks);

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // The hash depends only on ticks, consistent with the == operator.
            return this.ticks.GetHashCode();
        }

        /// <summary>
        /// On a tie, Max returns t1 and Min returns t2. The long overloads build a new value from
        /// the chosen tick count.
        /// </summary>
        public static TimeLong Max(TimeLong t1, TimeLong t2)
        {
            return t1.ticks >= t2.ticks ? t1 : t2;
        }

        public static TimeLong Min(TimeLong t1, TimeLong t2)
        {
            return t1.ticks < t2.ticks ? t1 : t2;
        }

        public static TimeLong Max(TimeLong t1, long t2)
        {
            return new TimeLong(t1.ticks >= t2 ? t1.ticks : t2);
        }

        public static TimeLong Min(TimeLong t1, long t2)
        {
            return new TimeLong(t1.ticks < t2 ? t1.ticks : t2);
        }
        /// <summary>
        /// Math.Round sends exact midpoints to the even neighbour, so 2.5 frames become 2 and 3.5
        /// frames become 4.
        /// </summary>
        public int GetFrame(double fps) => (int)Math.Round(this.GetSecondsDouble() * fps);

        public void SetFrame(int frame, TimeFrameRate rate)
        {
            this.SetSecondsDouble(frame * rate.invRate);
        }

        /// <summary>
        /// Adds half a tick before truncating, which rounds non-negative values to the nearest
        /// tick. Negative values truncate toward zero after the shift, so -1.3 ticks becomes 0. A
        /// tick count outside the long range throws before anything is written.
        /// </summary>
        public void SetSecondsDouble(double seconds)
        {
            var ticksVal = seconds * SECOND_TICKS + 0.5;
            if (ticksVal > long.MaxValue || ticksVal < long.MinValue)
                throw new ArgumentOutOfRangeException($"Time {seconds} is over the discrete range.");
            SetTicks((long)ticksVal);
        }

        /// <summary>
        /// A float keeps about seven significant digits, so near 1000 s the result resolves only to
        /// about 6e-5 s; GetSecondsDouble keeps more.
        /// </summary>
        public readonly float GetSeconds() => (float)(ticks * TICK_DURATION);

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public readonly double GetSecondsDouble() => ticks * TICK_DURATION;

        public void SetSeconds(float seconds)
        {
            this.SetSecondsDouble(seconds);
        }

        public void SetMilliseconds(long milliseconds)
        {
            // Exact integer scaling, 1 ms to 1e9 ticks, with no rounding.
            this.ticks = MILLISECONDS_TICKS * milliseconds;
        }

        public readonly double GetMillisecondsDouble() => ticks * MILLISECOND_TICK_DURATION;

        /// <summary>
        /// Rounds to whole milliseconds with Math.Round and narrows the result to int.
        /// </summary>
        public readonly int GetMilliseconds() => (int)Math.Round(ticks * MILLISECOND_TICK_DURATION);

        /// <summary>
        /// Uses the current default setting
        /// </summary>
        public readonly int GetFrame() => GetFrame(defaultRate.rate);

        public readonly int GetFrame(TimeFrameRate customRate) => GetFrame(customRate.rate);

        /// <summary>
        /// Unrounded frame position at the default rate; at 100 fps, 0.123 s gives 12.3.
        /// </summary>
        public readonly float GetFramePrecise() => (float)(GetSecondsDouble() * defaultRate.rate);
        /// <summary>
        /// A null customRate falls back to the default rate.
        /// </summary>
        public readonly float GetFramePrecise(TimeFrameRate customRate = null) => (float)(GetSecondsDouble() * (customRate?.rate ?? defaultRate.rate));


        public void SetFrame(int frames)
        {
            // Uses the default rate's stored inverse: at 100 fps, frame 250 is 2.5 s.
            SetSecondsDouble(frames * GetDefaultInvFrameRate());
        }

        public void SetFrame(int frames, double fps)
        {
            SetSecondsDouble(frames / fps);
        }

        public void SetFramePrecise(float frames)
        {
            SetSecondsDouble(frames * GetDefaultInvFrameRate());
        }

        public readonly long GetTicks() => ticks;

        public static readonly TimeLong zero = new TimeLong(0);
        /// <summary>
        /// The largest representable time, about 106 days.
        /// </summary>
        public static readonly TimeLong maxTime = new TimeLong(long.MaxValue);

        /// <summary>
        /// Formats hh:mm:ss:ff; the rate is rounded to an int, so 29.97 fps counts 30 frames per
        /// second of timecode.
        /// </summary>
        public readonly string ToTimeCodeString(TimeFrameRate customRate)
        {
            // Example at 25 fps and 3725.52 s: frames = 93138, hours = 93138 / 90000 = 1, minutes
            // = 93138 / 1500 % 60 = 2, seconds = 93138 / 25 % 60 = 5, and remaining frames = 93138
            // % 25 = 13, giving 01:02:05:13.
            int frames = GetFrame(customRate);
            float framesP = GetFramePrecise(customRate);
            int rate = (int)Math.Round(customRate.rate);
            int hours = (frames / (3600 * rate));
            int minutes = (frames / (60 * rate) % 60);
            int seconds = frames / rate % 60;
            // The frame field comes from the same rounded count as the other fields.
            int remainingFrames = frames % rate;

            return $"{hours:D2}:{minutes:D2}:{seconds:D2}:{remainingFrames:D2}"; ;
        }
    }
}
