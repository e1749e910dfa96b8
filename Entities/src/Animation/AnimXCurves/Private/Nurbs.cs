/*
 * Finds the real roots of a polynomial inside an interval. PolyZeroes normalizes the coefficients
 * and recursively finds the roots of the derivative. Those roots cut the interval into pieces on
 * which the polynomial is monotonic. Each piece whose end values differ in sign goes to Zeroin,
 * which brackets the root with Zeroin2. Horner1 evaluates the polynomial throughout, and epsilon,
 * computed once, scales every tolerance. Coefficients are stored lowest degree first.
 */
using System;

namespace Entities.Animation.AnimXCurves.Private
{
    // Port of Original Nurbs implementation. Converted from ALGOL to C#.
    // Please consult original source for description of the methods.
    // These methods should never be called directly.
    public static class Nurbs
    {
	    /// <summary>
	    /// Pairs a coefficient array with its degree; the constructor stores the array reference as
	    /// given.
	    /// </summary>
	    private readonly struct Polynomial
	    {
		    public readonly double[] p;
		    public readonly int deg;

		    public Polynomial(double[] p, int deg)
		    {
			    this.p = p;
			    this.deg = deg;
		    }
	    }

	    private static double epsilon = InitTolerance();

		/// <summary>
		/// Halves x until adding it to 1.0 no longer changes 1.0, then doubles it back, giving the
		/// smallest power of two that still changes 1.0; for IEEE doubles this is 2^-52.
		/// </summary>
		private static double InitTolerance()
        {
			double x0 = 1.0;
			double x1 = 0.5;
			double x2 = 0.0;
			double x = 1.0;
			do
			{
				x *= x1;
				x2 = x + x0;
			}
			while (x2 > x0);
			return x * 2.0;
		}

        /// <summary>
        /// Evaluates P[0] + P[1]·s + ... + P[deg]·s^deg from the highest coefficient down. Example:
        /// P = {1, 2, 3}, deg 2, s = 2 gives 3, then 3·2 + 2 = 8, then 8·2 + 1 = 17.
        /// </summary>
        private static double Horner1(ReadOnlySpan<double> P, int deg, double s)
        {
            double result = P[deg];
            while (--deg >= 0)
            {
                result = s * result + P[deg];
            }
            return result;
        }

        /// <summary>
        /// Refines a root between a and b, whose values must have opposite signs. b holds the best
        /// estimate and contra the end with the other sign. Each step either bisects [b, contra] or
        /// interpolates: a secant when a equals contra, inverse quadratic otherwise.
        /// </summary>
        private static double Zeroin2(double a, double b, double fa, double fb, double tol,
	        ReadOnlySpan<double> parsP, int parsDeg)
        {
            while (true)
            {
                double contra = a;
                double fContra = fa;
                double step = b - a;
                double prevStep = step;
                bool restart = false;
                while (true)
                {
                    if (Math.Abs(fContra) < Math.Abs(fb))
                    {
                        a = b;
                        b = contra;
                        contra = a;
                        fa = fb;
                        fb = fContra;
                        fContra = fa;
                    }
                    // Stops when half the bracket is within a tolerance that grows with |b|, or
                    // when b is an exact root.
                    double tolAct = 2.0 * epsilon * Math.Abs(b) + 0.5 * tol;
                    double halfInterval = 0.5 * (contra - b);
                    bool proceed = Math.Abs(halfInterval) > tolAct && fb != 0.0;
                    if (!proceed)
                    {
                        break;
                    }
                    // Bisects when the previous step was already tiny or when the last point did
                    // not improve on b.
                    if (Math.Abs(prevStep) < tolAct || Math.Abs(fa) <= Math.Abs(fb))
                    {
                        step = halfInterval;
                        prevStep = step;
                    }
                    else
                    {
                        double numerator;
                        double denominator;
                        double ratioB;
                        double ratio = fb / fa;
                        if (a == contra)
                        {
                            numerator = 2.0 * halfInterval * ratio;
                            denominator = 1.0 - ratio;
                        }
                        else
                        {
                            denominator = fa / fContra;
                            ratioB = fb / fContra;
                            numerator = ratio * (2.0 * halfInterval * denominator * (denominator - ratioB) - (b - a) * (ratioB - 1.0));
                            denominator = (denominator - 1.0) * (ratioB - 1.0) * (ratio - 1.0);
                        }
                        if (numerator > 0.0)
                        {
                            denominator = (0.0 - denominator);
                        }
                        else
                        {
                            numerator = (0.0 - numerator);
                        }
                        ratio = prevStep;
                        prevStep = step;
                        // The interpolated step is accepted only if it stays within three quarters
                        // of the way to contra and is smaller than half the step taken two
                        // iterations ago; otherwise it bisects.
                        if (2.0 * numerator < 3.0 * halfInterval * denominator - Math.Abs(tolAct * denominator) && numerator < Math.Abs(0.5 * ratio * denominator))
                        {
                            step = numerator / denominator;
                        }
                        else
                        {
                            step = halfInterval;
                            prevStep = step;
                        }
                    }
                    a = b;
                    fa = fb;
                    if (Math.Abs(step) > tolAct)
                    {
                        b += step;
                    }
                    else if (halfInterval > 0.0)
                    {
                        b += tolAct;
                    }
                    else
                    {
                        b -= tolAct;
                    }
                    fb = Horner1(parsP, parsDeg, b);
                    // fContra / |fContra| is the sign of contra's value. A new value with that
                    // same sign means the root now lies between the previous b (now a) and the new
                    // b, so the outer loop rebuilds the bracket from them.
                    if (fb * (fContra / Math.Abs(fContra)) > 0.0)
                    {
                        restart = true;
                        break;
                    }
                }
                if (!restart)
                {
                    return b;
                }
            }
        }

        /// <summary>
        /// Returns an end at once if its value is within epsilon of zero, so Zeroin2 starts with
        /// two nonzero ends. PolyZeroes passes tol 0, leaving only the epsilon term in Zeroin2's
        /// tolerance.
        /// </summary>
        private static double Zeroin(double a, double b, double tol, ReadOnlySpan<double> parsP, int parsDeg)
        {
            double fa = Horner1(parsP, parsDeg, a);
            if (Math.Abs(fa) < epsilon)
            {
                return a;
            }
            double fb = Horner1(parsP, parsDeg, b);
            if (Math.Abs(fb) < epsilon)
            {
                return b;
            }
            return Zeroin2(a, b, fa, fb, tol, parsP, parsDeg);
        }

        /// <summary>
        /// Writes the real roots of Poly in [a, b] into Roots, left to right, and returns their
        /// count. a_closed and b_closed decide whether a root on an end counts. Returns -1 when the
        /// coefficients are all negligible, meaning the polynomial is zero everywhere.
        /// </summary>
        public static int PolyZeroes(
            ReadOnlySpan<double> Poly, 
            int deg, 
            double a, bool a_closed,
            double b, bool b_closed, 
            Span<double> Roots)
        {
            int rootCount;
            int derivativeRootCount;
            int skipNext;
            double left, norm, right, fRight;
            right = fRight = 0.0;
            norm = 0.0;
            double fLeft;
            double tolerance;
            for (int i = 0; i < deg + 1; i++)
            {
                norm += Math.Abs(Poly[i]);
            }
            tolerance = (Math.Abs(a) + Math.Abs(b)) * (deg + 1) * epsilon;
            if (norm <= tolerance)
            {
                return -1;
            }
            // Scratch buffers hold deg + 1 coefficients; 22 covers degree 20 and below.
            int bufferSize = 22;
            if (deg > 20)
            {
                bufferSize = deg + 2;
            }
            Span<double> normalized = stackalloc double[bufferSize];
            Span<double> derivative = stackalloc double[bufferSize];
            Span<double> derivativeRoots = stackalloc double[bufferSize];
            for (int j = 0; j < deg + 1; j++)
            {
                normalized[j] = 1.0 / norm * Poly[j];
            }
            // Drops leading coefficients that are negligible after normalization, so a cubic with
            // a near-zero top coefficient is solved as a quadratic.
            for (; Math.Abs(normalized[deg]) < tolerance; deg--)
            {
            }
            rootCount = 0;
            if (deg == 0)
            {
                return 0;
            }
            if (deg == 1)
            {
                Roots[0] = -normalized[0] / normalized[1];
                // A linear root is accepted within tolerance of a closed end but must lie beyond
                // an open end by the tolerance; an accepted root just outside a closed end is
                // pulled onto it.
                bool aboveLower = a_closed ? (a < Roots[0] + tolerance) : (a < Roots[0] - tolerance);
                bool belowUpper = b_closed ? (b > Roots[0] - tolerance) : (b > Roots[0] + tolerance);
                rootCount = ((aboveLower && belowUpper) ? 1 : 0);
                if (rootCount > 0)
                {
                    if (a_closed && Roots[0] < a)
                    {
                        Roots[0] = a;
                    }
                    else if (b_closed && Roots[0] > b)
                    {
                        Roots[0] = b;
                    }
                }
                return rootCount;
            }
            for (int j = 1; j <= deg; j++)
            {
                derivative[j - 1] = (double)j * normalized[j];
            }
            // The derivative's roots on the open interval split [a, b] into monotonic pieces, each
            // holding at most one root.
            derivativeRootCount = PolyZeroes(derivative, deg - 1, a, false, b, false, derivativeRoots);
            if (derivativeRootCount == -1)
            {
                return 0;
            }
            // Piece j runs from the previous breakpoint (a when j is 0) to derivativeRoots[j], and
            // the last piece ends at b. fRight carries over as the next fLeft.
            for (int j = (skipNext = 0); j <= derivativeRootCount; j++)
            {
                if (rootCount > deg)
                {
                    return rootCount;
                }
                if (j == 0)
                {
                    left = a;
                    fLeft = Horner1(normalized, deg, left);
                    if (Math.Abs(fLeft) <= tolerance && a_closed)
                    {
                        Roots[rootCount++] = a;
                    }
                }
                else
                {
                    left = right;
                    fLeft = fRight;
                }
                if (j == derivativeRootCount)
                {
                    right = b;
                    skipNext = 0;
                }
                else
                {
                    right = derivativeRoots[j];
                }
                fRight = Horner1(normalized, deg, right);
                // After a breakpoint is recorded as a root, the following piece is skipped so the
                // same root is not found again. The last piece resets skipNext and is always
                // examined.
                if (skipNext > 0)
                {
                    skipNext = 0;
                    continue;
                }
                if (Math.Abs(fRight) < tolerance)
                {
                    if (j == derivativeRootCount && !b_closed)
                    {
                        continue;
                    }
                    Roots[rootCount++] = right;
                    skipNext = 1;
                }
                else if ((fLeft < 0.0 && fRight > 0.0) || (fLeft > 0.0 && fRight < 0.0))
                {
                    // A sign change means one crossing inside the piece. If it falls within
                    // tolerance of the previous root, the two are merged into their average.
                    Roots[rootCount++] = Zeroin(left, right, 0.0, normalized, deg);
                    if (rootCount > 1 && Roots[rootCount - 2] >= Roots[rootCount - 1] - tolerance)
                    {
                        Roots[rootCount - 2] = (Roots[rootCount - 2] + Roots[rootCount - 1]) * 0.5;
                        rootCount--;
                    }
                }
            }
            return rootCount;
        }
    }
}
