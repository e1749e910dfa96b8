/*
 * A float curve with cubic Bezier segments between keys, whose new keys get zero tangents and
 * weights. Two factory methods build a constant curve of value one and a curve rising from 0 at
 * time 0 to 1 at time 1.
 */
using System;
using Entities.Animation.Keys.BezierKeys;
using Entities.Helper;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves.TimeCurves.BezierCurves;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public class BezierTimeFloatCurve : BezierTimeCurve<BezierTimeFloatKey, float>
{
    protected override BezierTimeFloatKey CreateKey(Time time, float value)
    {
        return new BezierTimeFloatKey(time, value, 0, 0, 0, 0);
    }

    public static BezierTimeFloatCurve One()
    {
        var newCurve = new BezierTimeFloatCurve();
        // With a single key, evaluation returns that key's value at every time, so this curve is
        // constantly 1.
        newCurve.AddKey(new BezierTimeFloatKey(Time.zero, 1f, 1f / 3f, 0, 1f / 3f, 0));
        return newCurve;
    }

    public static BezierTimeFloatCurve Linear()
    {
        var newCurve = new BezierTimeFloatCurve();
        newCurve.AddKey(new BezierTimeFloatKey(Time.zero, 0f, 1f / 3f, 1, 1f / 3f, 1));
        newCurve.AddKey(new BezierTimeFloatKey((Time)1f, 1f, 1f / 3f, 1, 1f / 3f, 1));
        return newCurve;
    }

    protected override float KeyInterpolation(float t, BezierTimeFloatKey from, BezierTimeFloatKey to)
    {
        // The inner control points offset each end value by duration × tangent × weight. For
        // example, value 0, out-tangent 2 and out-weight 1/3 over 3 time units give an inner
        // control point of 2.
        var duration = (float)(to.time - from.time);

        var bezierT = Bezier.GetBezierTforLinearPosition(t, from.outWeight, to.inWeight);

        return Bezier.GetPoint(from.value, from.value + duration * from.outTangent * from.outWeight,
            to.value - duration * to.inTangent * to.inWeight, to.value, bezierT);
    }
}
