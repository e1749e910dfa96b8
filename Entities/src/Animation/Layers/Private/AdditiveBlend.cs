/*
 * Adds value2, weighted by blendvalue, on top of value1. Vectors and floats add the weighted
 * offset, quaternions compose value1 with a partial rotation interpolated from identity toward
 * value2, and booleans combine with OR. With the scale flag set, vectors are instead multiplied
 * per axis through ScaleBlend.
 */
using EntityMathematics;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Animation.Layers.Private
{
    /// <summary>
    /// Additive blending simply samples the value from one animation 
    /// and then adds the difference between that value and its value 
    /// from the source pose, to the value from the other animation.
   /// </summary>
    public class AdditiveBlend : BlendMethod
    {
        public float blendvalue { get; private set; }
        public AdditiveBlend (float blendvalue)
        {
            this.blendvalue = blendvalue;
        }

        /// <summary>
        /// For f2 &gt; 0 the multiplier runs from 1 at b = 0 to f2 at b = 1, so f1 = 2, f2 = 3, b =
        /// 0.5 gives 2 × 2 = 4; for f2 ≤ 0 the result is f1 × f2 × b, which is 0 when f2 is 0.
        /// </summary>
        private static float ScaleBlend(float f1, float f2, float b)
        {
            var w = f2 > 0 ? 1 : 0;
            return f1 * ((f2 - w) * b + w);
        }

        public override float Evaluate(float value1, float value2) => (value1 + value2 * blendvalue);
        public override object Evaluate(object value1, object value2, bool scale)
        {
            if (value1 is Quaternion && value2 is Quaternion)
            {
                var q1 = (Quaternion)value1;
                var q2 = (Quaternion)value2;

                // Quaternion.Lerp from identity weakens value2's rotation by blendvalue before
                // composing it with value1.
                return q1 * Quaternion.Lerp(Quaternion.Identity, q2, blendvalue);
            }
            else if (value1 is Vector3 && value2 is Vector3)
            {
                var v3_1 = (Vector3)value1;
                var v3_2 = (Vector3)value2;
                if (scale)
                {
                    return new Vector3(
                        ScaleBlend(v3_1.X, v3_2.X, blendvalue),
                        ScaleBlend(v3_1.Y, v3_2.Y, blendvalue),
                        ScaleBlend(v3_1.Z, v3_2.Z, blendvalue)
                        );
                    }
                else
                {
                    return v3_1 + v3_2 * blendvalue;
                }
            }
            else if (value1 is float && value2 is float)
            {
                var f1 = (float)value1;
                var f2 = (float)value2;

                return f1 + f2 * blendvalue;
            }
            else if (value1 is bool && value2 is bool)
            {
                var b1 = (bool)value1;
                var b2 = (bool)value2;

                return b1 || b2;
            }

            // Mismatched or other runtime types fall through to value2 unchanged.
            return value2;
        }
        public override Quaternion Evaluate(Quaternion value1, Quaternion value2) => value1 * Quaternion.Lerp(Quaternion.Identity, value2, blendvalue);

        /// <summary>
        /// This typed overload uses scale blending when the scale flag is set, and adds the weighted offset otherwise.
        /// </summary>
        public override Vector3 Evaluate(Vector3 value1, Vector3 value2, bool scale)
            => scale
            ? new Vector3(
                ScaleBlend(value1.X, value2.X, blendvalue),
                ScaleBlend(value1.Y, value2.Y, blendvalue),
                ScaleBlend(value1.Z, value2.Z, blendvalue))
            : value1 + value2 * blendvalue;

        public override Vector3 Evaluate(Vector3 value1, Vector3 value2) => value1 + value2 * blendvalue;
        public override bool Evaluate(bool value1, bool value2) => value1 || value2;
    }
}
