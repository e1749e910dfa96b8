/*
 * Abstract key positioned by a Vector3. Union tags 0 to 3 select the float, quaternion, Vector3 or
 * bool subclass during MessagePack deserialization.
 */
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Keys.SpatialKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    [Union(0, typeof(SpatialFloatKey))]
    [Union(1, typeof(SpatialQuaternionKey))]
    [Union(2, typeof(SpatialVector3Key))]
    [Union(3, typeof(SpatialBoolKey))]
    public abstract class SpatialCurveKey : CurveKeyWithTimeDimension<Vector3>
    {
        public SpatialCurveKey(Vector3 time) : base(time)
        {
        }
    }
}
