/*
 * Interpolates from value1 to value2 by blendvalue. Floats, vectors and quaternions use linear
 * interpolation, while booleans and enums switch to value2 only once blendvalue reaches 1, so 0.99
 * still returns value1. The scale flag is ignored.
 */
using EntityMathematics;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Animation.Layers.Private
{
    public class LinearBlend : BlendMethod
    {
        public float blendvalue { get; private set; }
        public LinearBlend(float blendvalue)
        {
            this.blendvalue = blendvalue;
        }

        public override float Evaluate(float value1, float value2) => Mathf.Lerp(value1, value2, blendvalue);
            
            
        /// <summary>
        /// Quaternion.Lerp from System.Numerics normalizes its result, so this is a normalized
        /// linear blend rather than a spherical one.
        /// </summary>
        public override Quaternion Evaluate(Quaternion value1, Quaternion value2) => Quaternion.Lerp(value1, value2, blendvalue);

        public override Vector3 Evaluate(Vector3 value1, Vector3 value2, bool scale) => Vector3.Lerp(value1, value2, blendvalue);

        public override Vector3 Evaluate(Vector3 value1, Vector3 value2) => Vector3.Lerp(value1, value2, blendvalue);
        public override bool Evaluate(bool value1, bool value2) => blendvalue >= 1 ? value2 : value1;
        public override object Evaluate(object value1, object value2, bool scale)
        {
            // The object overload checks types in this order; an enum value matches only the enum
            // branch, and anything unmatched returns value2.
            if (value1 is float && value2 is float)
            {
                var f1 = (float)value1;
                var f2 = (float)value2;

                return Mathf.Lerp(f1, f2, blendvalue);
            }
            else if (value1 is Quaternion && value2 is Quaternion)
            {
                var q1 = (Quaternion)value1;
                var q2 = (Quaternion)value2;
                return Quaternion.Lerp(q1, q2, blendvalue);
            }
            else if (value1 is Vector3 && value2 is Vector3)
            {
                var v3_1 = (Vector3)value1;
                var v3_2 = (Vector3)value2;
                return Vector3.Lerp(v3_1, v3_2, blendvalue);
            }
            else if (value1 is bool && value2 is bool)
            {
                var b1 = (bool)value1;
                var b2 = (bool)value2;

                return blendvalue >= 1 ? b2 : b1;
            }
            else if (value1.GetType().IsEnum && value2.GetType().IsEnum)
            {
                return blendvalue >= 1 ? value2 : value1;
            }


            return value2;
        }
    }
}
