/*
 * A float spatial curve that returns the value of the key nearest the queried point and creates
 * its keys as SpatialFloatKey.
 */
using System;
using System.Numerics;
using Entities.Animation.Keys.SpatialKeys;
using MessagePack;

namespace Entities.Animation.Curves.SpatialCurves.NearestPointCurve;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public class NearestPointSpatialFloatCurve : NearestPointSpatialCurve<SpatialFloatKey, float>
{
    protected override SpatialFloatKey CreateKey(Vector3 time, float value)
    {
        return new SpatialFloatKey(time, value);
    }
}
