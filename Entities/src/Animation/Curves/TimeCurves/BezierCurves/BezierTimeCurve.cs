/*
 * A linear time curve limited to Bezier keys; concrete subclasses interpolate between keys with
 * cubic Bezier segments built from the keys' tangents and weights.
 */
using System;
using Entities.Animation.Curves.LinearCurves;
using Entities.Animation.Keys.BezierKeys;
using MessagePack;

namespace Entities.Animation.Curves.TimeCurves.BezierCurves;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public abstract class BezierTimeCurve<KeyType, ValueType>
    : LinearTimeCurve<KeyType, ValueType> where KeyType : BezierTimeCurveKey<ValueType>
{
}
