/*
 * A Vector3 curve whose segments are cubic Bezier curves evaluated separately on each axis, with
 * each axis using its own tangent and weight components. New keys get all-zero tangent and weight
 * vectors.
 */
using System;
using System.Numerics;
using Entities.Animation.Keys.BezierKeys;
using Entities.Helper;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves.TimeCurves.BezierCurves;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public class BezierTimeVector3Curve : BezierTimeCurve<BezierTimeVector3Key, Vector3>
{
    protected override BezierTimeVector3Key CreateKey(Time time, Vector3 value)
    {
        return new BezierTimeVector3Key(time, value, Vector3.Zero, Vector3.Zero, Vector3.Zero, Vector3.Zero);
    }

    protected override Vector3 KeyInterpolation(float amount, BezierTimeVector3Key from, BezierTimeVector3Key to)
    {
        var duration = (float)(to.time - from.time);

        // Each axis needs its own curve parameter because its weights may differ, so the same
        // linear fraction can map to three different parameters.
        var bezierTx = Bezier.GetBezierTforLinearPosition(amount, from.outWeight.X, to.inWeight.X);
        var bezierTy = Bezier.GetBezierTforLinearPosition(amount, from.outWeight.Y, to.inWeight.Y);
        var bezierTz = Bezier.GetBezierTforLinearPosition(amount, from.outWeight.Z, to.inWeight.Z);

        // The control points are built as in the float curve, per component: the end value plus or
        // minus duration × tangent × weight on that axis.
        var x = Bezier.GetPoint(from.value.X, from.value.X + duration * from.outTangent.X * from.outWeight.X,
            to.value.X - duration * to.inTangent.X * to.inWeight.X, to.value.X, bezierTx);

        var y = Bezier.GetPoint(from.value.Y, from.value.Y + duration * from.outTangent.Y * from.outWeight.Y,
            to.value.Y - duration * to.inTangent.Y * to.inWeight.Y, to.value.Y, bezierTy);

        var z = Bezier.GetPoint(from.value.Z, from.value.Z + duration * from.outTangent.Z * from.outWeight.Z,
            to.value.Z - duration * to.inTangent.Z * to.inWeight.Z, to.value.Z, bezierTz);

        return new Vector3(x, y, z);
    }
}
