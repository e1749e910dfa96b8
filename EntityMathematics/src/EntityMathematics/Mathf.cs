using System;

namespace EntityMathematics
{
    /// <summary>
    /// Float helpers used across the entity system; angles are in degrees unless a name says Rad.
    /// </summary>
    public static class Mathf
    {
        public const float PI = 3.14159265f;
        public const float Pi = PI;
        public const float HalfPI = PI * 0.5f;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float value) => Math.Abs(value);
        public static int Abs(int value) => Math.Abs(value);
        public static double Abs(double value) => Math.Abs(value);

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        public static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static double Clamp01(double value) => Clamp(value, 0.0, 1.0);
        public static float ClampFromAbove(float value, float max) => value > max ? max : value;

        public static int RoundToInt(float value) => (int)Math.Round(value);

        /// <summary>
        /// True when index is a valid position in a collection of the given count.
        /// </summary>
        public static bool IsInRange(int index, int count) => index >= 0 && index < count;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Where value lies between a and b, clamped to 0..1; 0 when a equals b.
        /// </summary>
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        /// <summary>
        /// Smoothstep of t clamped to 0..1: zero slope at both ends.
        /// </summary>
        public static float Smooth01(float t)
        {
            t = Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        public static float InverseLerpSmoothf(float a, float b, float value) => Smooth01(InverseLerp(a, b, value));

        /// <summary>
        /// Maps value from the range inMin..inMax onto outMin..outMax, clamped to the out range.
        /// </summary>
        public static float Rescalef(float value, float inMin, float inMax, float outMin, float outMax) => Lerp(outMin, outMax, InverseLerp(inMin, inMax, value));

        public static float RescaleSmoothf(float value, float inMin, float inMax, float outMin, float outMax) => Lerp(outMin, outMax, InverseLerpSmoothf(inMin, inMax, value));

        /// <summary>
        /// Shortest signed difference from current to target, in -180..180 degrees.
        /// </summary>
        public static float DeltaAngle(float current, float target)
        {
            float delta = (target - current) % 360f;
            if (delta > 180f) delta -= 360f;
            else if (delta < -180f) delta += 360f;
            return delta;
        }

        /// <summary>
        /// The angle equal to target (modulo 360) that lies nearest to from.
        /// </summary>
        public static float NearestAngle(float from, float target) => from + DeltaAngle(from, target);

        /// <summary>
        /// Lerps between two angles the short way round.
        /// </summary>
        public static float LerpAngleValue(float from, float to, float t) => from + DeltaAngle(from, to) * Clamp01(t);
    }
}
