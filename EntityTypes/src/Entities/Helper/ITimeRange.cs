/*
 * Declares a span of time with settable start and end points, duration, containment, overlap and
 * merge queries, and copy and clone support. MessagePack union tags 0 and 1 pick TimeRange or
 * TimeRangeLong when deserializing.
 */
using System;
using MessagePack;
using EntityTypes;


namespace Entities.Helper
{
	[Union(0, typeof(TimeRange))]
	[Union(1, typeof(TimeRangeLong))]
	public interface ITimeRange : ICopyable, ICloneable
	{
		ITime duration { get; }
		ITime nonNegativeDuration { get; }

				bool IsZeroLength();

		void SetStart(ITime time);

		void SetEnd(ITime time);

		ITime GetStart();

		ITime GetEnd();

				bool IsInside(ITime time);

				bool IsOverlap(ITimeRange otherRange);

				ITimeRange Merge(ITimeRange otherRange);
	}
}
