/*
 * A rotation curve: the linear base finds the two keys around a time, and this class blends their
 * quaternions with Quaternion.Lerp at that fraction, creating keys as TimeQuaternionKey.
 */
using System;
using System.Numerics;
using Entities.Animation.Keys.TimeKeys;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves.LinearCurves;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public class LinearTimeQuaternionCurve : LinearTimeCurve<TimeQuaternionKey, Quaternion>
{
    protected override TimeQuaternionKey CreateKey(Time time, Quaternion value)
    {
        return new TimeQuaternionKey(time, value);
    }

    protected override Quaternion KeyInterpolation(float amount, TimeQuaternionKey from, TimeQuaternionKey to)
    {
        return Quaternion.Lerp(from.value, to.value, amount);
    }
}
