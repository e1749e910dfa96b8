/*
 * Range of two TimeLong values held in public fields and serialized with MessagePack under keys 0
 * and 1. The ITimeRange members GetStart, GetEnd, duration and nonNegativeDuration are implemented
 * explicitly and return ITime; the public versions return TimeLong. Copying from any ITimeRange
 * goes through GetTicks and SetTicks on the existing fields. Containment and overlap are tested in
 * double seconds with inclusive ends. Merge and the setters change the instance in place; the +
 * operators and Clone return new ranges.
 */
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;

namespace Entities.Helper
{
    [MessagePackObject]
    public class TimeRangeLong : ITimeRange, ICopyable, ICloneable
    {
        [ExposedProperty("Start")]
        [Key(0)] public TimeLong start;

        [ExposedProperty("End")]
        [Key(1)] public TimeLong end;

        [SerializationConstructor]
        public TimeRangeLong(TimeLong start, TimeLong end)
        {
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// Writes the other range's ticks into the fields with SetTicks instead of assigning them,
        /// so any ITimeRange implementation can be the source.
        /// </summary>
        public TimeRangeLong(ITimeRange animationRange)
        {
            this.start.SetTicks(animationRange.GetStart().GetTicks());
            this.end.SetTicks(animationRange.GetEnd().GetTicks());
        }

        /// <summary>
        /// Takes start and end as double seconds through SetSecondsDouble; the parameterless
        /// constructor calls this with zero for both.
        /// </summary>
        public TimeRangeLong(double start, double end)
        {
            this.start.SetSecondsDouble(start);
            this.end.SetSecondsDouble(end);
        }

        public TimeRangeLong() : this(0d, 0d) { }

        /// <summary>
        /// End minus start, negative when end is earlier; nonNegativeDuration uses the absolute
        /// tick count of this.
        /// </summary>
        [IgnoreMember]
        public TimeLong duration => end - start;

        [IgnoreMember]
        public TimeLong nonNegativeDuration => new TimeLong(Math.Abs(duration.GetTicks()));

        /// <summary>
        /// The explicit interface versions return the same TimeLong values typed as ITime.
        /// </summary>
        [IgnoreMember]
        ITime ITimeRange.duration => duration;

        [IgnoreMember]
        ITime ITimeRange.nonNegativeDuration => nonNegativeDuration;

        public TimeLong GetStart()
        {
            return start;
        }

        public TimeLong GetEnd()
        {
            return end;
        }

        /// <summary>
        /// Compares in double seconds, inclusive at both ends.
        /// </summary>
        public bool IsInside(ITime time)
        {
            return time.GetSecondsDouble() >= start.GetSecondsDouble() && time.GetSecondsDouble() <= end.GetSecondsDouble();
        }

        /// <summary>
        /// Inclusive overlap test, so ranges that only touch count as overlapping.
        /// </summary>
        public bool IsOverlap(ITimeRange otherRange)
        {
            return start.GetSecondsDouble() <= otherRange.GetEnd().GetSecondsDouble()
                && end.GetSecondsDouble() >= otherRange.GetStart().GetSecondsDouble();
        }

        /// <summary>
        /// Widens this range in place by tick comparison through TimeLong.Min and Max, then returns
        /// this same instance.
        /// </summary>
        public ITimeRange Merge(ITimeRange otherRange)
        {
            start = TimeLong.Min(start, otherRange.GetStart().GetTicks());
            end = TimeLong.Max(end, otherRange.GetEnd().GetTicks());

            return this;
        }

        /// <summary>
        /// Same in-place widening, with each double first wrapped by TimeLong's double constructor.
        /// </summary>
        public ITimeRange Merge(double startTicks, double endTicks)
        {
            start = TimeLong.Min(start, new TimeLong(startTicks));
            end = TimeLong.Max(end, new TimeLong(endTicks));

            return this;
        }

        public void Set(TimeRangeLong otherRange)
        {
            this.start = otherRange.start;
            this.end = otherRange.end;
        }

        /// <summary>
        /// Copies ticks into the existing fields rather than replacing them.
        /// </summary>
        public void Set(ITimeRange otherRange)
        {
            this.start.SetTicks(otherRange.GetStart().GetTicks());
            this.end.SetTicks(otherRange.GetEnd().GetTicks());
        }

        public void SetZero()
        {
            start = TimeLong.zero;
            end = TimeLong.zero;
        }

        public override string ToString()
        {
            return string.Format("{{{0}, {1}}}", start, end);
        }

        public override bool Equals(object obj)
        {
            if (obj is TimeRangeLong r) return this == r;
            return base.Equals(obj);
        }

        /// <summary>
        /// Hashes both bounds together, unlike TimeRange, which hashes only the length.
        /// </summary>
        public override int GetHashCode()
        {
            return (end, start).GetHashCode();
        }

        /// <summary>
        /// Accepts any ITimeRange, a TimeRange included, and copies its ticks; other ICopyable
        /// values are ignored.
        /// </summary>
        public void CopyFrom(ICopyable copyable)
        {
            if (copyable is ITimeRange range)
            {
                start.SetTicks(range.GetStart().GetTicks());
                end.SetTicks(range.GetEnd().GetTicks());
            }
        }

        /// <summary>
        /// Zero length means end minus start equals TimeLong.zero exactly.
        /// </summary>
        public bool IsZeroLength() => duration == TimeLong.zero;

        /// <summary>
        /// ITime overloads copy ticks into the field; TimeLong overloads assign the value directly.
        /// </summary>
        public void SetStart(ITime time)
        {
            start.SetTicks(time.GetTicks());
        }

        public void SetStart(TimeLong time)
        {
            start = time;
        }

        public void SetEnd(ITime time)
        {
            end.SetTicks(time.GetTicks());
        }

        public void SetEnd(TimeLong time)
        {
            this.end = time;
        }

        ITime ITimeRange.GetStart()
        {
            return start;
        }

        ITime ITimeRange.GetEnd()
        {
            return end;
        }

        object ICloneable.Clone()
        {
            return new TimeRangeLong(start, end);
        }

        public TimeRangeLong Clone()
        {
            return new TimeRangeLong(start, end);
        }

        #region operators
        public static TimeRangeLong operator +(TimeRangeLong a, TimeRangeLong b)
        {
            return new TimeRangeLong(a.start + b.start, a.end + b.end);
        }

        public static TimeRangeLong operator +(TimeRangeLong a, TimeLong translate)
        {
            return new TimeRangeLong(a.start + translate, a.end + translate);
        }

        /// <summary>
        /// Null on both sides is equal and null on one side is unequal; otherwise both bounds must
        /// match.
        /// </summary>
        public static bool operator ==(TimeRangeLong a, TimeRangeLong b)
        {
            if (a is null && b is null) return true;
            if (a is null || b is null) return false;
            return a.start == b.start && a.end == b.end;
        }

        public static bool operator !=(TimeRangeLong a, TimeRangeLong b)
        {
            if (a is null && b is null) return false;
            if (a is null || b is null) return true;
            return a.start != b.start || a.end != b.end;
        }

        public static bool operator ==(TimeRangeLong a, (TimeLong, TimeLong) b)
        {
            return a.start == b.Item1 && a.end == b.Item2;
        }

        public static bool operator !=(TimeRangeLong a, (TimeLong, TimeLong) b)
        {
            return a.start != b.Item1 || a.end != b.Item2;
        }

        /// <summary>
        /// Compares each bound with the matching double; TimeLong's own operators decide how a
        /// TimeLong and a double compare.
        /// </summary>
        public static bool operator ==(TimeRangeLong a, (double, double) b)
        {
            return a.start == b.Item1 && a.end == b.Item2;
        }

        public static bool operator !=(TimeRangeLong a, (double, double) b)
        {
            return a.start != b.Item1 || a.end != b.Item2;
        }
        #endregion // operators
    }
}
