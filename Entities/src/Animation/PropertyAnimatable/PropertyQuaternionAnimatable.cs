/*
 * Quaternion property that can be animated: it converts implicitly to its current value, stores an
 * optional custom getter in the base class's getter field, and builds QuaternionCurve instances
 * from a key count, key type, start time and sampling rate.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using EntityTypes;

namespace Entities.Animation.PropertyAnimatable
{
    public class PropertyQuaternionAnimatable : PropertyAnimatable<Quaternion,QuaternionCurve>
    {
        public static implicit operator Quaternion(PropertyQuaternionAnimatable t) => t.value;

        public PropertyQuaternionAnimatable(Func<Quaternion> customGetter = null) : base()
        {
            getter = customGetter;
        }
        
        public override QuaternionCurve AllocTypedCurve(int keyCount, CurveKeyType keyType, TimeLong startTime, double samplingRate)
        {
            return new QuaternionCurve(keyCount, keyType, startTime, samplingRate);
        }
    }
}
