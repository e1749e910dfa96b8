/*
 * An abstract base for time-keyed curves that MessagePack can serialize polymorphically. Each
 * Union attribute maps an integer tag to one concrete curve type, and the tag is written with the
 * data so the right subclass is rebuilt when reading through TimeCurve. The tags must stay stable,
 * because stored data refers to them. The abstract members cover the curve's span, indexed key
 * access, neighbour navigation and adding keys without knowing the value type.
 */
using System;
using Entities.Animation.Curves.FlatTime;
using Entities.Animation.Curves.LinearCurves;
using Entities.Animation.Curves.TimeCurves.BezierCurves;
using Entities.Animation.Keys;
using Entities.Animation.Keys.TimeKeys;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves;


[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
[Union(4, typeof(BezierTimeFloatCurve))]
[Union(5, typeof(BezierTimeVector3Curve))]
[Union(0, typeof(LinearTimeFloatCurve))]
[Union(1, typeof(LinearTimeQuaternionCurve))]
[Union(2, typeof(LinearTimeVector3Curve))]
[Union(3, typeof(FlatTimeBoolCurve))]
[Union(7, typeof(FlatTimeIntCurve))]
[Union(6, typeof(LinearTimeTimeCurve))]
public abstract class TimeCurve : CurveWithTimeDimension<Time>
{
    [IgnoreMember] public abstract float duration { get; }
    [IgnoreMember] public abstract Time startTime { get; }
    [IgnoreMember] public abstract Time endTime { get; }

    public abstract TimeCurveKey GetOrCreateFirstKey();

    public abstract TimeCurveKey GetKeyAt(int index);
    public abstract int GetKeyIndexFromKey(TimeCurveKey key);
    public abstract TimeCurveKey FindClosestKey(Time time, out int index);

    public abstract TimeCurveKey GetNextKey(CurveKeyWithTimeDimension<Time> currentKey);
    public abstract TimeCurveKey GetPreviousKey(CurveKeyWithTimeDimension<Time> currentKey);

    public abstract void AddTimeCurveKey(TimeCurveKey curveKey);
}
