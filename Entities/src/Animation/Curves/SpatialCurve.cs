/*
 * Abstract base for curves whose position is a Vector3 rather than a time. The Union attributes
 * let MessagePack serialize it polymorphically, with tags 0 and 3 naming the two concrete
 * subclasses.
 */
using Entities.Animation.Keys.SpatialKeys;
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Curves
{
    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    [Union(0, typeof(SpatialCurves.NearestPointCurve.NearestPointSpatialFloatCurve))]
    [Union(3, typeof(SpatialCurves.RadialInterpolationCurve.RadialInterpolationSpatialVector3Curve))]
    public abstract class SpatialCurve : CurveWithTimeDimension<Vector3>
    {
    }
}
