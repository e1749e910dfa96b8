/*
 * Float version of the layered property animatable. It fixes the value type to float and the curve
 * type to FloatCurve, so layer duplication and baking allocate FloatCurve instances through
 * AllocTypedCurve.
 */
using System.Numerics;
using Entities.Animation.AnimXCurves;
using EntityTypes;

namespace Entities.Animation.PropertyAnimatable
{
    public class PropertyFloatLayer : PropertyAnimatableLayer<float>
    {
    }

    public class PropertyFloatAnimatable : PropertyAnimatable<float, FloatCurve>
    {
        /// <summary>
        /// Returns the stored value, not a freshly evaluated one; EvaluateCandidate must run first
        /// to reflect the layers at a given time.
        /// </summary>
        public static implicit operator float(PropertyFloatAnimatable t) => t.value;
        public PropertyFloatAnimatable(System.Func<float> customGetter = null) : base(customGetter)
        {
            this.getter = customGetter;
        }
        
        public override FloatCurve AllocTypedCurve(int keyCount, CurveKeyType keyType, TimeLong startTime, double samplingRate)
        {
            return new FloatCurve(keyCount, keyType, startTime, samplingRate);
        }
    }
}
