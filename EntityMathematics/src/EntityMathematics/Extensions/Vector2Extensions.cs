/*
 * Holds fixed 2D unit directions and clamps both components of a Vector2 to one shared [min, max]
 * range, either returning a new vector or, through the ref overload, writing into the caller's
 * variable.
 */
using System.Numerics;

namespace EntityMathematics.Extensions
{
    public static class Vector2Extensions
    {
        public static Vector2 Right { get; private set; } = Vector2.UnitX;
        public static Vector2 Left { get; private set; } = -Vector2.UnitX;
        public static Vector2 Up { get; private set; } = Vector2.UnitY;
        public static Vector2 Down { get; private set; } = -Vector2.UnitY;

        public static Vector2 Clamp(Vector2 value, float min, float max)
        {
            return new Vector2(Mathf.Clamp(value.X, min, max), Mathf.Clamp(value.Y, min, max));
        }

        public static void Clamp(ref Vector2 value, float min, float max)
        {
            value.X = Mathf.Clamp(value.X, min, max);
            value.Y = Mathf.Clamp(value.Y, min, max);
        }
    }
}
