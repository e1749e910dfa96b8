/*
 * Abstract key whose position is a Quaternion. Union tags 0 to 3 let MessagePack restore the bool,
 * quaternion, Vector3 or float subclass.
 */
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Keys.RotationalKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    [Union(0, typeof(RotationalBoolKey))]
    [Union(1, typeof(RotationalQuaternionKey))]
    [Union(2, typeof(RotationalVector3Key))]
    [Union(3, typeof(RotationalFloatKey))]
    public abstract class RotationalCurveKey : CurveKeyWithTimeDimension<Quaternion>
    {
        public RotationalCurveKey(Quaternion time) : base(time)
        {
        }
    }
}
