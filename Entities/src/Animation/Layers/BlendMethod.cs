/*
 * Chooses how an animated value is combined with the value already present, with one Evaluate
 * overload for each value kind; the static Get builds a new strategy object for a blend mode and
 * weight on every call.
 */
using System.Numerics;
using Entities.Animation.Layers.Private;

namespace Entities.Animation.Layers
{
    public abstract class BlendMethod
    {
        public static BlendMethod replace { get; set; } = new ReplaceBlend();

        public abstract float Evaluate(float value1, float value2);
        public abstract object Evaluate(object value1, object value2, bool scale);
        public abstract Quaternion Evaluate(Quaternion value1, Quaternion value2);
        public abstract Vector3 Evaluate(Vector3 value1, Vector3 value2, bool scale);
        public abstract Vector3 Evaluate(Vector3 value1, Vector3 value2);
        public abstract bool Evaluate(bool value1, bool value2);

        public static BlendMethod Get(BlendMode mode, float blendvalue = 1)
        {
            switch (mode)
            {
                case BlendMode.Additive:
                    return new AdditiveBlend(blendvalue); 
                case BlendMode.Blend:
                    return new LinearBlend(blendvalue);
                case BlendMode.Replace:
                    return new ReplaceBlend();
                // Unlisted modes fall back to replacing, and the replace strategy takes no weight,
                // so blendvalue has no effect on it.
                default:
                    return new ReplaceBlend();
            }
        }
    }
}
