/*
 * A Vector3 curve: the linear base finds the keys around a time and this class blends them with
 * Vector3.Lerp, so a fraction of 0.25 between (0,0,0) and (4,0,0) gives (1,0,0).
 */
using System;
using System.Numerics;
using Entities.Animation.Keys.TimeKeys;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves.LinearCurves;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public class LinearTimeVector3Curve : LinearTimeCurve<TimeVector3Key, Vector3>
{
    protected override TimeVector3Key CreateKey(Time time, Vector3 value)
    {
        return new TimeVector3Key(time, value);
    }

    protected override Vector3 KeyInterpolation(float amount, TimeVector3Key from, TimeVector3Key to)
    {
        return Vector3.Lerp(from.value, to.value, amount);
    }
}
