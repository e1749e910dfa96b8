/*
 * Serves as the MessagePack union root for legacy curves sampled by a Quaternion instead of a
 * time, so a RotationalCurve field serializes as one of the four concrete curve types identified
 * by its union key.
 */
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using Entities.Animation.Keys;
using MessagePack;

namespace Entities.Animation.Curves.RotationalCurves
{
    [Union(0, typeof(NearestPointCurve.NearestPointRotationalFloatCurve))]
    [Union(1, typeof(RadialInterpolationCurve.RadialInterpolationRotationalFloatCurve))]
    [Union(2, typeof(RadialInterpolationCurve.RadialInterpolationRotationalQuaternionCurve))]
    [Union(3, typeof(RadialInterpolationCurve.RadialInterpolationRotationalVector3Curve))]
    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class RotationalCurve : CurveWithTimeDimension<Quaternion>
    {
        protected RotationalCurve() {}
    }
}
