/*
 * Abstract key positioned by Time. MessagePack writes the union tags to identify each subclass, so
 * renumbering them breaks the reading of data serialized with the old tags.
 */
using EntityTypes;
using MessagePack;
using System;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    [Union(0, typeof(TimeFloatKey))]
    [Union(1, typeof(TimeQuaternionKey))]
    [Union(2, typeof(TimeVector3Key))]
    [Union(3, typeof(TimeBoolKey))]
    [Union(4, typeof(BezierKeys.BezierTimeFloatKey))]
    [Union(5, typeof(BezierKeys.BezierTimeVector3Key))]
    [Union(6, typeof(TimeTimeKey))]
    [Union(7, typeof(TimeIntKey))]
    public abstract class TimeCurveKey : CurveKeyWithTimeDimension<Time>
    {
        public TimeCurveKey(Time time) : base(time)
        {
        }
    }
}
