using MessagePack;

namespace Entities.Animation.Curves
{
    /// <summary>
    /// A curve that evaluates to a value of a given type at a position of a given type.
    /// </summary>
    [Union(0, typeof(LinearTimeFloatCurve))]
    [Union(1, typeof(TimeCurves.BezierCurves.BezierTimeFloatCurve))]
    [Union(2, typeof(SpatialCurves.NearestPointCurve.NearestPointSpatialFloatCurve))]
    [Union(3, typeof(RotationalCurves.NearestPointCurve.NearestPointRotationalFloatCurve))]
    [Union(4, typeof(RotationalCurves.RadialInterpolationCurve.RadialInterpolationRotationalFloatCurve))]
    public interface ICurveTypedEvaluater<TTime, TVal>
    {
        TVal Evaluate(TTime time);
    }
}
