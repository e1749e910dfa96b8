using System;
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// Shared numeric constants and helpers for curve math.
    /// </summary>
    public static class AnimXMath
    {
        public const double kPI = 3.1415926535897932384626433832795;
        public const double kSlerpThreshold = 1e-05;
        public const double kDblEpsilonSqr = 1e-20;
        public const double kDblEpsilon = 1e-10;
        public const double kOneThird = 0.3333333333333333;
        /// <summary>
        /// Inclusive comparison, so a difference equal to epsilon counts as equal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equivalent(double a, double b, double epsilon = kDblEpsilon)
        {
            return System.Math.Abs(a - b) <= epsilon;
        }
        /// <summary>
        /// Like C's modf, truncates toward zero: -1.25 gives an intpart of -1 and returns -0.25, so
        /// both parts keep the sign of x.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Modf(double x, out double intpart)
        {
            intpart = Math.Truncate(x);
            return x - intpart;
        }
    }

}
