/*
 * Represents time as a float count of seconds and converts it to frame numbers and timecode at a
 * chosen frame rate. MessagePack serializes it as that single value. TimeFrameRate pairs a rate
 * with its reciprocal and a preset mode, taken from a fixed 12-entry table by index or by nearest
 * match. Frames become seconds through invRate, and seconds become frames through rate, rounded to
 * the nearest frame. A single static TimeFrameRate is used by every conversion that gets no rate
 * of its own. Calling SetDefaultFrameRateMode therefore changes those results for all Time values.
 */
using System;
using System.Runtime.CompilerServices;
using MessagePack;

namespace EntityTypes
{
    /// <summary>
    /// Equality and ordering compare the float exactly; IsZero is the one check with a tolerance.
    /// </summary>
    [MessagePackObject]
    public struct Time : ITime, IComparable<float>, IComparable<Time>, IFloatSearchable
    {
        /// <summary>
        /// Seconds; this is the only serialized member.
        /// </summary>
        [Key(0)] private float value;
        /// <summary>
        /// Starts at 100 fps in FRAMES100 mode and is changed in place rather than replaced.
        /// </summary>
        private static TimeFrameRate s_defaultRate = new TimeFrameRate();

        /// <summary>
        /// customRate only applies when customMode is CUSTOM, so (CUSTOM, 48) sets rate 48 and
        /// invRate 1/48, while any preset takes its table value and ignores customRate.
        /// </summary>
        public static void SetDefaultFrameRateMode(TimeFrameRateMode customMode, double customRate = 100)
        {
            s_defaultRate.SetFromPreset(customMode, customRate);
        }
        public static TimeFrameRateMode GetDefaultFrameRateMode() => s_defaultRate.mode;
        public static double GetDefaultFrameRate() { return s_defaultRate.rate; }
        public static double GetDefaultInvFrameRate() { return s_defaultRate.invRate; }

        /// <summary>
        /// Returns a cached value built once.
        /// </summary>
        [IgnoreMember] public static Time zero { get => _zero; }
        [IgnoreMember] private static Time _zero = new Time(0.0f);


        /// <summary>
        /// Builds a new value on each read.
        /// </summary>
        [IgnoreMember] public static Time maxValue { get => new Time(float.MaxValue); }
        public static implicit operator float (Time t) => t.value;
        public static explicit operator Time(float seconds) => new Time(seconds);
        /// <summary>
        /// An int cast is read as frames at the default rate, not seconds: at 100 fps (Time)50 is
        /// 0.5 s while (Time)50f is 50 s.
        /// </summary>
        public static explicit operator Time(int frames) => new Time(frames);

        /// <summary>
        /// MessagePack rebuilds the struct from key 0 through this constructor.
        /// </summary>
        [SerializationConstructor]
        public Time(float seconds)
        {
            value = seconds;
        }

        /// <summary>
        /// Uses the current default rate, so 250 frames at 100 fps gives 2.5 s; a one-argument call
        /// binds here rather than to the overload with the optional rate.
        /// </summary>
        public Time(int frames)
        {
            value = (float)(frames * GetDefaultInvFrameRate());
        }

        /// <summary>
        /// A null customRate falls back to the shared default's invRate.
        /// </summary>
        public Time(int frames, TimeFrameRate customRate = null)
        {
            value = (float)(frames * (customRate?.invRate ?? s_defaultRate.invRate));
        }

        /// <summary>
        /// Only a boxed Time can compare equal; a boxed float returns false even when == against
        /// that float is true.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Time)
            {
                return Equals((Time)obj);
            }
            else
                return false;
        }

        public static Time operator +(Time a, Time b)
        {
            return new Time(a.value + b.value);
        }
        /// <summary>
        /// The float operand is taken as seconds, not frames.
        /// </summary>
        public static Time operator +(Time a, float b)
        {
            return new Time(a.value + b);
        }
        public static Time operator -(Time a, Time b)
        {
            return new Time(a.value - b.value);
        }
        public static Time operator -(Time a, float b)
        {
            return new Time(a.value - b);
        }
        /// <summary>
        /// Scales the seconds, for example 2 s * 1.5 gives 3 s.
        /// </summary>
        public static Time operator *(Time a, float b)
        {
            return new Time(a.value * b);
        }
        /// <summary>
        /// Exact float comparison: values that differ only by rounding compare unequal, and NaN is
        /// never equal to anything.
        /// </summary>
        public static bool operator ==(Time a, Time b)
        {
            return a.value == b.value;
        }
        public static bool operator !=(Time a, Time b)
        {
            return !(a.value == b.value);
        }
        public static bool operator <(Time a, Time b)
        {
            return a.value < b.value;
        }
        public static bool operator >(Time a, Time b)
        {
            return a.value > b.value;
        }
        public static bool operator <=(Time a, Time b)
        {
            return a.value <= b.value;
        }
        public static bool operator >=(Time a, Time b)
        {
            return a.value >= b.value;
        }

        /// <summary>
        /// These overloads compare against raw seconds.
        /// </summary>
        public static bool operator ==(Time a, float b)
        {
            return a.value == b;
        }
        public static bool operator !=(Time a, float b)
        {
            return !(a.value == b);
        }
        public static bool operator <(Time a, float b)
        {
            return a.value < b;
        }
        public static bool operator >(Time a, float b)
        {
            return a.value > b;
        }
        public static bool operator <=(Time a, float b)
        {
            return a.value <= b;
        }
        public static bool operator >=(Time a, float b)
        {
            return a.value >= b;
        }

        public bool Equals(Time other)
        {
            return value == other.value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        /// <summary>
        /// Returns 0 when either side is NaN, since neither comparison holds.
        /// </summary>
        public int CompareTo(float obj)
        {
            if (value > obj) return 1;
            else if (value < obj) return -1;
            return 0;
        }

        public int CompareTo(Time otherTime)
        {
            if (value > otherTime.value) return 1;
            else if (value < otherTime.value) return -1;
            return 0;
        }

        /// <summary>
        /// Anything that is not a boxed Time, including null, orders as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Time)
            {
                return CompareTo((Time)obj);
            }
            return 0;
        }

        /// <summary>
        /// Exposes the seconds as the key used by float-based searches.
        /// </summary>
        public float GetSearchableValue()
        {
            return value;
        }

        /// <summary>
        /// Formats at the shared default rate.
        /// </summary>
        public override string ToString()
        {
            return ToString(s_defaultRate);
        }

        public string ToString(TimeFrameRate customRate)
        {
            // The rate is rounded: 29.97 gives 30 and 23.98 gives 24. A rate of 0.5 or less gives 0,
            // and the integer divisions below then throw DivideByZeroException.
            int rate = (int)Math.Round(customRate.rate); //We need a working rounded rate for calculating timecode. Dropframe is ignored.
            // Total frames are counted at the exact rate and rounded, then split into fields using
            // the rounded rate.
            int frames = this.GetFrame(customRate);
            float framesPrecise = this.GetFramePrecise(customRate);

            {
                // For example, 3725.6 s at 25 fps gives 93140 frames, which splits into hours 1,
                // minutes 2, seconds 5 and frame 15, or "01:02:05:15".
                int currentHour = frames / (3600 * rate);
                int currentMinute = (frames / (60 * rate)) % 60;
                int currentSecond = (frames / rate) % 60;
                // The frame field comes from the same rounded total as the other fields.
                int currentFrame = frames % rate;

                // Under one second only the frame field is shown, so 0.25 s at 100 fps gives
                // "25f". Under one minute it shows seconds and frame, so 12.4 s at 25 fps gives
                // "12:10". Anything longer uses all four fields.
                if (currentHour == 0 && currentMinute == 0 && currentSecond == 0)
                {
                    return string.Format("{0:D2}f", currentFrame);
                }
                else if (currentHour == 0 && currentMinute == 0)
                {
                    return string.Format("{0:D2}:{1:D2}", currentSecond, currentFrame);
                }
                return string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", currentHour, currentMinute, currentSecond, currentFrame);
            }
        }

        /// <summary>
        /// Same rounding and split as ToString, but it always prints four fields. Hours do not
        /// wrap, so they can exceed two digits.
        /// </summary>
        public string ToTimeCodeString(TimeFrameRate customRate)
        {
            int rate = (int)Math.Round(customRate.rate); //We need a working rounded rate for calculating timecode. Dropframe is ignored.
            int frames = this.GetFrame(customRate);
            float framesPrecise = this.GetFramePrecise(customRate);
            int currentHour = frames / (3600 * rate);
            int currentMinute = (frames / (60 * rate)) % 60;
            int currentSecond = (frames / rate) % 60;
            int currentFrame = frames % rate;

            return string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", currentHour, currentMinute, currentSecond, currentFrame);
        }

        /// <summary>
        /// Returns the same fields as ToTimeCodeString; the frames output here is the frame within
        /// the second, not the total frame count.
        /// </summary>
        public void ToTimeCode(out int hours, out int minutes, out int seconds, out int frames, TimeFrameRate customRate)
        {
            int rate = (int)Math.Round(customRate.rate); //We need a working rounded rate for calculating timecode. Dropframe is ignored.
            int totalFrames = this.GetFrame(customRate);
            float totalFramesPrecise = this.GetFramePrecise(customRate);

            hours = totalFrames / (3600 * rate);
            minutes = (totalFrames / (60 * rate)) % 60;
            seconds = (totalFrames / rate) % 60;
            frames = totalFrames % rate;
        }

        public float GetSeconds() => value;
        /// <summary>
        /// Widens the stored float, so it gains no precision.
        /// </summary>
        public double GetSecondsDouble() => value;
        public double GetMillisecondsDouble() => value * 1000.0;
        /// <summary>
        /// For example, 1500 ms stores 1.5 s.
        /// </summary>
        public void SetMilliseconds(long milliseconds) => value = 1e-3f * milliseconds;

        /// <summary>
        /// Truncates toward zero, so 1.9999 s gives 1999.
        /// </summary>
        public int GetMilliseconds() { return (int)(value * 1000); }

        /// <summary>
        /// Math.Round rounds midpoints to even: at 100 fps, 0.125 s (12.5 frames) gives 12 and
        /// 0.375 s (37.5) gives 38.
        /// </summary>
        public int GetFrame() => (int)Math.Round(value * GetDefaultFrameRate());

        /// <summary>
        /// A null rate uses the shared default; a call with no arguments binds to the parameterless
        /// overload above, which gives the same result.
        /// </summary>
        public int GetFrame(TimeFrameRate customRate = null) => (int)Math.Round(value * (customRate?.rate ?? s_defaultRate.rate));

        /// <summary>
        /// Unrounded, so 0.125 s at 100 fps gives 12.5.
        /// </summary>
        public float GetFramePrecise() => (float)(value * GetDefaultFrameRate());

        public float GetFramePrecise(TimeFrameRate customRate = null) => (float)(value * (customRate?.rate ?? s_defaultRate.rate));

        /// <summary>
        /// Overwrites the seconds using the default rate's reciprocal.
        /// </summary>
        public void SetFrame(int frames) => value = (float)(frames * GetDefaultInvFrameRate());

        public void SetFramePrecise(float frames) => value = (float)(frames * GetDefaultInvFrameRate());
        public void SetSeconds(float seconds) => value = seconds;
        public void SetSecondsDouble(double seconds) => value = (float)seconds;

        /// <summary>
        /// Unlike the constructor, this needs a non-null rate; there is no fallback to the default.
        /// </summary>
        public void SetFrame(int frames, TimeFrameRate customRate)
        {
            value = (float)(frames * customRate.invRate);
        }

        /// <summary>
        /// A tick here is 1e-12 s, so one second is about 1e12 ticks; these are not TimeSpan's 100
        /// ns ticks.
        /// </summary>
        public long GetTicks() => (long)(value / 1e-12);

        public void SetTicks(long ticks)
        {
            // Inverse of GetTicks, narrowed to float, so only about seven significant digits
            // survive.
            value = (float)(ticks* 1e-12);
        }

        /// <summary>
        /// Treats anything within 0.0001 s of zero, on either side, as zero.
        /// </summary>
        public bool IsZero()
        {
            return Math.Abs(value) < 0.0001f;
        }

        /// <summary>
        /// On a tie Max returns t1, while Min returns t2 because its comparison is strict.
        /// </summary>
        public static Time Max(Time t1, Time t2)
        {
            return t1.value >= t2.value ? t1 : t2;
        }
        public static Time Min(Time t1, Time t2)
        {
            return t1.value < t2.value ? t1 : t2;
        }
    }

    /// <summary>
    /// rate and invRate are kept as a pair so that conversions can multiply in either direction.
    /// Because mode is cast to an int and used as a table index, the enum values for presets must
    /// line up with the table positions.
    /// </summary>
    [MessagePackObject]
    public class TimeFrameRate
    {
        /// <summary>
        /// The two tables are parallel: each invRate entry is the reciprocal of the rate at the
        /// same position, so any change must be made to both.
        /// </summary>
        [IgnoreMember] private static readonly double[] s_frameRateValues = new double[12] { 60.0, 100.0, 120.0, 200.0, 30.0, 25.0, 24.0, 23.98, 29.97, 50.0, 59.94, 1000.0 };
        [IgnoreMember] private static readonly double[] s_invFrameRateValues = new double[12] { 1.0 / 60.0, 1.0 / 100.0, 1.0 / 120.0, 1.0 / 200.0, 1.0 / 30.0, 1.0 / 25.0, 1.0 / 24.0, 1.0 / 23.98, 1.0 / 29.97, 1.0 / 50.0, 1.0 / 59.94, 1.0 / 1000.0 };

        [Key(0)] public double rate { get; private set; } = 100.0;
        [Key(1)] public double invRate { get; private set; } = 0.01;
        [Key(2)] public TimeFrameRateMode mode { get; private set; } = TimeFrameRateMode.FRAMES100;
        /// <summary>
        /// Only the constructor and SetFromPreset reset this to false, and Time's timecode methods
        /// never read it.
        /// </summary>
        [Key(3)] public bool dropFrame { get; private set; } = false;

        public TimeFrameRate()
        {
            rate = 100;
            invRate = 1.0 / rate;
            mode = TimeFrameRateMode.FRAMES100;
            dropFrame = false;
        }
        /// <summary>
        /// customRate is used only when mode is CUSTOM.
        /// </summary>
        public TimeFrameRate(TimeFrameRateMode mode, double customRate = 100)
        {
            SetFromPreset(mode, customRate);
        }
        /// <summary>
        /// Snaps the given rate to a preset where one is close enough, as in SetFromRate.
        /// </summary>
        public TimeFrameRate(double customRate = 100)
        {
            SetFromRate(customRate);
        }

        /// <summary>
        /// Both values come from the tables for a preset. For CUSTOM, invRate is computed as 1.0 /
        /// customRate.
        /// </summary>
        public void SetFromPreset(TimeFrameRateMode mode, double customRate)
        {
            this.mode = mode;
            rate = mode != TimeFrameRateMode.CUSTOM ? s_frameRateValues[(int)mode] : customRate;
            invRate = mode != TimeFrameRateMode.CUSTOM ? s_invFrameRateValues[(int)mode] : 1.0 / customRate;
            dropFrame = false;
        }

        /// <summary>
        /// The first table entry closer than 0.02 wins. For example, 23.976 becomes the 23.98
        /// preset with exact table values, and 23.99 matches 24.0 because it is checked first.
        /// Rates with no match are stored as CUSTOM. dropFrame is left as it was.
        /// </summary>
        public void SetFromRate(double rate)
        {
            for (int i = 0; i < 12; i++)
            {
                if (Math.Abs(rate - s_frameRateValues[i]) < 0.02)
                {
                    mode = (TimeFrameRateMode)i;
                    this.rate = s_frameRateValues[i];
                    invRate = s_invFrameRateValues[i];
                    return;
                }
            }
            this.mode = TimeFrameRateMode.CUSTOM;
            this.rate = rate;
            invRate = 1.0 / rate;
        }

        /// <summary>
        /// Truncates the table value, so 23.98 gives 23 and 29.97 gives 29, whereas Time's timecode
        /// methods round these to 24 and 30.
        /// </summary>
        public static int ToInt(TimeFrameRateMode mode, int customValue = 100)
        {
            return mode != TimeFrameRateMode.CUSTOM ? (int)s_frameRateValues[(int)mode] : customValue;
        }
        /// <summary>
        /// Returns the exact table value, or customValue when the mode is CUSTOM.
        /// </summary>
        public static double ToDouble(TimeFrameRateMode mode, double customValue = 100)
        {
            return mode != TimeFrameRateMode.CUSTOM ? s_frameRateValues[(int)mode] : customValue;
        }

        /// <summary>
        /// A mode without its own case, including CUSTOM, prints the rate with up to two decimals,
        /// so 47.5 gives "47.5" and 48 gives "48".
        /// </summary>
        public override string ToString()
        {
            switch (this.mode)
            {
                case TimeFrameRateMode.CINEMA24: return "Cinema24";
                case TimeFrameRateMode.FRAMES23_98: return "23.98 Frames Per Second";
                case TimeFrameRateMode.PAL25: return "PAL25";
                case TimeFrameRateMode.FRAMES29_97: return "29.97 Frames Per Second";
                case TimeFrameRateMode.FRAMES30: return "30 Frames Per Second";
                case TimeFrameRateMode.FRAMES50: return "50 Frames Per Second";
                case TimeFrameRateMode.FRAMES59_94: return "59.94 Frames Per Second";
                case TimeFrameRateMode.FRAMES60: return "60 Frames Per Second";
                case TimeFrameRateMode.FRAMES100: return "100 Frames Per Second";
                case TimeFrameRateMode.FRAMES120: return "120 Frames Per Second";
                case TimeFrameRateMode.FRAMES200: return "200 Frames Per Second";
                case TimeFrameRateMode.CUSTOM:
                default: return this.rate.ToString("#.##");
            }
        }

        /// <summary>
        /// Sentinel with rate -1 and invRate -1, intended for comparison with ==.
        /// </summary>
        [IgnoreMember] public static readonly TimeFrameRate invalid = new TimeFrameRate(TimeFrameRateMode.CUSTOM, -1);

        /// <summary>
        /// Compares only rate, ignoring mode and dropFrame. Since double.Epsilon is the smallest
        /// positive double, the comparison is in effect exact. Both operands are dereferenced, so
        /// neither may be null.
        /// </summary>
        public static bool operator ==(TimeFrameRate a, TimeFrameRate b)
        {
            return Math.Abs(a.rate - b.rate) < double.Epsilon;
        }

        /// <summary>
        /// Uses the same rate-only difference test as ==.
        /// </summary>
        public static bool operator !=(TimeFrameRate a, TimeFrameRate b)
        {
            return Math.Abs(a.rate - b.rate) > double.Epsilon;
        }
    }
}
