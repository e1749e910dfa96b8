/*
 * Evaluates a 2D cubic Bezier segment as a function of time by finding the curve parameter whose x
 * equals the time and returning the y there. Handle x positions are normalized to the segment and
 * corrected so x keeps increasing. BezierToPower then turns both coordinates into power-basis
 * cubics. The x cubic is solved with Nurbs.PolyZeroes, except when the handles sit at thirds.
 */
using System;

namespace Entities.Animation.AnimXCurves.Private
{
    // It describes two main functions we need to sample 2D Bezier curve.
    public static class Tbezier
    {
        /// <summary>
        /// Converts Bezier control values into coefficients of a2·u³ + b2·u² + c2·u + d2. Example:
        /// 0, 1/3, 2/3, 1 gives differences of 1/3 and diffOfDiff 0, so a2 = b2 = 0, c2 = 1, d2 =
        /// 0, that is x(u) = u.
        /// </summary>
        private static void BezierToPower(double a1, double b1, double c1, double d1, out double a2, out double b2, out double c2, out double d2)
        {
            double diff1 = b1 - a1;
            double diff2 = c1 - b1;
            double diff3 = d1 - c1;
            double diffOfDiff = diff2 - diff1;
            a2 = diff3 - diff2 - diffOfDiff;
            b2 = diffOfDiff + diffOfDiff + diffOfDiff;
            c2 = diff1 + diff1 + diff1;
            d2 = a1;
        }

        /// <summary>
        /// Measures the second handle from the end (1 - x2), so both handles are distances from
        /// their own end, and clamps negatives to zero. When either exceeds 1 and the pair lies
        /// outside the allowed region, it is reshaped; keepFirst picks which handle stays fixed. x2
        /// is converted back at the end.
        /// </summary>
        private static void CheckMonotonic(ref double x1, ref double x2, bool keepFirst)
        {
            x2 = 1.0 - x2;
            if (x1 < 0.0)
            {
                x1 = 0.0;
            }
            if (x2 < 0.0)
            {
                x2 = 0.0;
            }
            if (x1 > 1.0 || x2 > 1.0)
            {
                // This is the value at x2 of the quadratic whose roots ConstrainInsideBounds
                // computes, so a positive value puts x2 outside them.
                double discriminant = x1 * (x1 - 2.0 + x2) + x2 * (x2 - 2.0) + 1.0;
                if (discriminant + 1E-10 > 0.0)
                {
                    if (keepFirst)
                    {
                        ConstrainInsideBounds(ref x1, ref x2);
                    }
                    else
                    {
                        ConstrainInsideBounds(ref x2, ref x1);
                    }
                }
            }
            x2 = 1.0 - x2;
        }

        /// <summary>
        /// Keeps x1 and moves x2 just inside the roots of x2² + (x1 - 2)·x2 + (x1 - 1)². The square
        /// root reaches zero at x1 = 4/3, so from there on both values are set just below 4/3 and
        /// 1/3.
        /// </summary>
        private static void ConstrainInsideBounds(ref double x1, ref double x2)
        {
            if (x1 + 1E-10 < 4.0 / 3.0)
            {
                double shifted2 = x1 - 2.0;
                double shifted1 = x1 - 1.0;
                double root = Math.Sqrt(shifted2 * shifted2 - 4.0 * shifted1 * shifted1);
                double bound = (-shifted2 + root) * 0.5;
                if (x2 + 1E-10 > bound)
                {
                    x2 = bound - 1E-10;
                    return;
                }
                bound = (-shifted2 - root) * 0.5;
                if (x2 < bound + 1E-10)
                {
                    x2 = bound + 1E-10;
                    return;
                }
            }
            else
            {
                x1 = 1.3333333332333333;
                x2 = 0.3333333332333333;
            }
        }

        private static int QuadraticRoots(double a, double b, double c, out double r1, out double r2)
        {
            int result = 0;
            r1 = 0.0;
            r2 = 0.0;
            if (a == 0.0)
            {
                if (b == 0.0)
                {
                    return result;
                }
                result = 1;
                r1 = -c / b;
            }
            else
            {
                double discriminant = b * b - 4.0 * a * c;
                if (discriminant < 0.0)
                {
                    return result;
                }
                a *= 2.0;
                if (discriminant == 0.0)
                {
                    result = 1;
                    r1 = -b / a;
                    return result;
                }
                result = 2;
                discriminant = Math.Sqrt(discriminant);
                r1 = (-b - discriminant) / a;
                r2 = (-b + discriminant) / a;
            }
            return result;
        }

        public static double Evaluate(double startX, double startY, double x1, double y1, double x2, double y2, double endX,
            double endY, double time)
        {
            double rangeX = endX - startX;
            // A zero-width segment returns 0.0, not startY.
            if (rangeX == 0.0)
            {
                return 0.0;
            }
            double offsetX1 = x1 - startX;
            double offsetX2 = x2 - startX;
            double normX1 = offsetX1 / rangeX;
            double normX2 = offsetX2 / rangeX;
            bool isLinear = true;
            bool keepFirst = true;
            // Handles at one and two thirds make x(u) = u, as traced in BezierToPower, so the root
            // search is skipped.
            if (AnimXMath.Equivalent(normX1, 0.3333333333333333, 1E-06) && AnimXMath.Equivalent(normX2, 0.6666666666666666, 1E-06))
            {
                isLinear = true;
            }
            else
            {
                isLinear = false;
            }
            double origX1 = normX1;
            double origX2 = normX2;
            if (normX1 < 0.0)
            {
                normX1 = 0.0;
            }
            if (normX2 > 1.0)
            {
                normX2 = 1.0;
            }
            if (normX1 > 1.0 || normX2 < 0.0)
            {
                CheckMonotonic(ref normX1, ref normX2, keepFirst);
            }
            // When a handle's x moves, its y is scaled by the same factor so the tangent direction
            // is kept. The scaling is skipped when the original offset is about zero, which would
            // otherwise divide by zero.
            if (normX1 != origX1)
            {
                x1 = startX + normX1 * rangeX;
                if (!AnimXMath.Equivalent(origX1, 0.0, 1E-10))
                {
                    y1 = startY + (y1 - startY) * normX1 / origX1;
                }
            }
            if (normX2 != origX2)
            {
                x2 = startX + normX2 * rangeX;
                if (!AnimXMath.Equivalent(origX2, 1.0, 1E-10))
                {
                    y2 = endY - (endY - y2) * (1.0 - normX2) / (1.0 - origX2);
                }
            }
            double segmentStartX = startX;
            double segmentStartY = startY;
            double controlY1 = y1;
            double controlY2 = y2;
            double segmentEndX = endX;
            double segmentEndY = endY;
            double timeA, timeB, timeC, timeD;
            BezierToPower(0.0, normX1, normX2, 1.0, out timeA, out timeB, out timeC, out timeD);
            double valueA, valueB, valueC, valueD;
            BezierToPower(segmentStartY, controlY1, controlY2, segmentEndY, out valueA, out valueB, out valueC, out valueD);
            double normalizedTime;
            // Times within 1e-10 of an end snap to exactly 0 or 1, so the closed-interval root
            // search finds the end.
            if (AnimXMath.Equivalent(time, segmentStartX, 1E-10))
            {
                normalizedTime = 0.0;
            }
            else if (AnimXMath.Equivalent(time, segmentEndX, 1E-10))
            {
                normalizedTime = 1.0;
            }
            else
            {
                normalizedTime = (time - segmentStartX) / (segmentEndX - segmentStartX);
            }
            double parameter;
            if (isLinear)
            {
                parameter = normalizedTime;
            }
            else
            {
                // Coefficients of x(u) - t, lowest first; its single root in [0, 1] is the
                // parameter. Any other root count falls back to 0, which yields startY because
                // valueD equals the start value.
                Span<double> parsP = stackalloc double[4] { timeD - normalizedTime, timeC, timeB, timeA };
                Span<double> roots = stackalloc double[5];
                int rootCount = Nurbs.PolyZeroes(parsP, 3, 0.0, true, 1.0, true, roots);
                if (rootCount == 1)
                {
                    parameter = roots[0];
                }
                else
                {
                    parameter = 0.0;
                }
            }
            // Evaluates y(u) by Horner's rule.
            return parameter * (parameter * (parameter * valueA + valueB) + valueC) + valueD;
        }
    }
}
