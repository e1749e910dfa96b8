/*
 * Bezier key whose value, weights and tangents are floats; it is union tag 4 among the time keys.
 */
using EntityTypes;
using MessagePack;
using System;

namespace Entities.Animation.Keys.BezierKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class BezierTimeFloatKey : BezierTimeCurveKey<float>
    {
        public BezierTimeFloatKey(Time time, float value, float inWeight, float inTangent, float outWeight, float outTangent) : base(time, value, inWeight, inTangent, outWeight, outTangent)
        {
        }

        /// <summary>
        /// Unboxes to float, so any other boxed type throws InvalidCastException; the comparison is
        /// exact float equality.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((float)value);
        }

        private bool IsValueEqual(float value)
        {
            return this.value == value;
        }
    }
}
