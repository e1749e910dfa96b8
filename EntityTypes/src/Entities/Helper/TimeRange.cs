/*
 * Mutable start/end pair of Time values, serialized with MessagePack under keys 0 and 1 and
 * exposed as "Start" and "End". Bounds can be set from a Time, from float seconds, or from any
 * ITime or ITimeRange, whose values are read through their seconds. Queries treat both ends as
 * inclusive. Merge and the setters change the instance in place, while the + operators and Clone
 * build new ranges. Nothing keeps start at or below end.
 */
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;
using EntityMathematics;

namespace Entities.Helper
{
    [MessagePackObject]
    public class TimeRange : ITimeRange, ICopyable, ICloneable
    {
        [Key(0)]
        [ExposedProperty("Start")]
        public Time start { get; private set; }

        [Key(1)]
        [ExposedProperty("End")]
        public Time end { get; private set; }

        public void SetStart(Time time)
        {
            this.start = time;
        }

        public void SetStart(float time)
        {
            this.start = new Time(time);
        }

        public void SetEnd(Time time)
        {
            this.end = time;
        }

        public void SetEnd(float time)
        {
            this.end = new Time(time);
        }

        public void Set(TimeRange otherRange)
        {
            this.start = otherRange.start;
            this.end = otherRange.end;
        }
        /// <summary>
        /// Constructor MessagePack uses when deserializing, matching keys 0 and 1 to start and end.
        /// </summary>
        [SerializationConstructor]
        public TimeRange(Time start, Time end)
        {
            this.start = start;
            this.end = end;
        }

        public TimeRange(TimeRange otherRange)
        {
            this.start = otherRange.start;
            this.end = otherRange.end;
        }

        /// <summary>
        /// Reads the other range through its seconds and builds new Time values, so any ITimeRange
        /// implementation can be the source.
        /// </summary>
        public TimeRange(ITimeRange otherRange)
        {
            this.start = new Time(otherRange.GetStart().GetSeconds());
            this.end = new Time(otherRange.GetEnd().GetSeconds());
        }

        public TimeRange(float start, float end)
        {
            this.start = new Time(start);
            this.end = new Time(end);
        }

        /// <summary>
        /// Empty range at zero, built through the float constructor.
        /// </summary>
        public TimeRange() : this (0f, 0f) { }

        /// <summary>
        /// Not serialized; negative when end is before start, which nonNegativeDuration turns into
        /// its absolute value.
        /// </summary>
        [IgnoreMember]
        public ITime duration => end - start;

        [IgnoreMember]
        public ITime nonNegativeDuration => new Time(Mathf.Abs(duration.GetSeconds()));

        public ITime GetStart()
        {
            return start;
        }

        public ITime GetEnd()
        {
            return end;
        }

        /// <summary>
        /// Inclusive at both ends: for {1, 3}, both 1 and 3 are inside.
        /// </summary>
        public bool IsInside(ITime time)
        {
            return time.GetSeconds() >= start.GetSeconds() && time.GetSeconds() <= end.GetSeconds();
        }

        /// <summary>
        /// Inclusive test, so ranges that only touch, such as {0, 2} and {2, 4}, count as
        /// overlapping.
        /// </summary>
        public bool IsOverlap(ITimeRange otherRange)
        {
            return start.GetSeconds() <= otherRange.GetEnd().GetSecondsDouble()
                && end.GetSeconds() >= otherRange.GetStart().GetSeconds();
        }

        /// <summary>
        /// Grows this range in place to cover both ranges and returns this same instance; any gap
        /// between them is included, so {0, 1} merged with {5, 6} becomes {0, 6}.
        /// </summary>
        public ITimeRange Merge(ITimeRange otherRange)
        {
            start = TimeHelper.Min(start, otherRange.GetStart().GetSeconds());
            end = TimeHelper.Max(end, otherRange.GetEnd().GetSeconds());
            return this;
        }

        /// <summary>
        /// A TimeRange argument is compared by its bounds through ==; anything else falls back to
        /// object equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is TimeRange r) return this == r;
            return base.Equals(obj);
        }

        /// <summary>
        /// The hash comes from the length alone, so ranges of equal length such as {0, 2} and {1,
        /// 3} get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (end - start).GetHashCode();
        }

        public TimeRange Merge(Time start, Time end)
        {
            this.start = TimeHelper.Min(this.start, start);
            this.end = TimeHelper.Max(this.end, end);

            return this;
        }

        public void SetZero()
        {
            start = Time.zero;
            end = Time.zero;
        }

        public override string ToString()
        {
            return string.Format("{{{0}, {1}}}", start, end);
        }

        object ICloneable.Clone()
        {
            return new TimeRange(start, end);
        }
        public TimeRange Clone()
        {
            return new TimeRange(start, end);
        }

        /// <summary>
        /// Copies only from another TimeRange; any other ICopyable leaves this range unchanged.
        /// </summary>
        public void CopyFrom(ICopyable copyable)
        {
            if (copyable is TimeRange range)
            {
                start = range.start;
                end = range.end;
            }
        }

        /// <summary>
        /// Exact comparison of the bounds, without the EPS tolerance that TimeHelper.AreEqual uses.
        /// </summary>
        public bool IsZeroLength() => start == end;

        public void SetStart(ITime time)
        {
            start = new Time(time.GetSeconds());
        }

        public void SetEnd(ITime time)
        {
            end = new Time(time.GetSeconds());
        }

        #region operators
        /// <summary>
        /// Adds start to start and end to end, giving a new range.
        /// </summary>
        public static TimeRange operator +(TimeRange a, TimeRange b)
        {
            return new TimeRange(a.start + b.start, a.end + b.end);
        }

        /// <summary>
        /// Shifts both bounds by the same amount, so the length stays the same.
        /// </summary>
        public static TimeRange operator +(TimeRange a, Time translate)
        {
            return new TimeRange(a.start + translate, a.end + translate);
        }

        /// <summary>
        /// Two nulls are equal and a single null is unequal, so a null comparison never reaches the
        /// bound checks.
        /// </summary>
        public static bool operator ==(TimeRange a, TimeRange b)
        {
            if (a is null && b is null) return true;
            if (a is null || b is null) return false;
            return a.start == b.start && a.end == b.end;
        }

        public static bool operator !=(TimeRange a, TimeRange b)
        {
            if (a is null && b is null) return false;
            if (a is null || b is null) return true;
            return a.start != b.start || a.end != b.end;
        }

        /// <summary>
        /// Compares each bound with the matching tuple item.
        /// </summary>
        public static bool operator ==(TimeRange a, (Time, Time) b)
        {
            return a.start == b.Item1 && a.end == b.Item2;
        }

        public static bool operator !=(TimeRange a, (Time, Time) b)
        {
            return a.start != b.Item1 || a.end != b.Item2;
        }

        public static bool operator ==(TimeRange a, (float, float) b)
        {
            return a.start == b.Item1 && a.end == b.Item2;
        }

        public static bool operator !=(TimeRange a, (float, float) b)
        {
            return a.start != b.Item1 || a.end != b.Item2;
        }
        #endregion // operators
    }
}
