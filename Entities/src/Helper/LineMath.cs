using System;
using System.Numerics;

namespace Entities.Helper
{
    /// <summary>
    /// Least-squares polynomial fits. Coefficients are in ascending order: c0 + c1·t + c2·t² ...
    /// </summary>
    public static class LineMath
    {
        /// <summary>
        /// Fits X as a polynomial of Y through the points (value against height) by least squares.
        /// Gives fewer than degree + 1 points a lower degree; no points give the zero polynomial.
        /// </summary>
        public static double[] PolynomialFit(Vector2[] points, int degree)
        {
            int n = Math.Max(0, Math.Min(degree, points.Length - 1)) + 1;
            var coefficients = new double[degree + 1];
            if (points.Length == 0) return coefficients;

            // Normal equations: A c = b with A[i,j] = sum(y^(i+j)) and b[i] = sum(x·y^i).
            var a = new double[n, n + 1];
            foreach (var p in points)
            {
                double y = p.Y;
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                        a[i, j] += Math.Pow(y, i + j);
                    a[i, n] += p.X * Math.Pow(y, i);
                }
            }

            // Gaussian elimination with partial pivoting.
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < n; row++)
                    if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) pivot = row;
                if (Math.Abs(a[pivot, col]) < 1e-12) continue;
                for (int k = 0; k <= n; k++)
                    (a[col, k], a[pivot, k]) = (a[pivot, k], a[col, k]);
                for (int row = 0; row < n; row++)
                {
                    if (row == col) continue;
                    double factor = a[row, col] / a[col, col];
                    for (int k = col; k <= n; k++)
                        a[row, k] -= factor * a[col, k];
                }
            }

            for (int i = 0; i < n; i++)
                coefficients[i] = Math.Abs(a[i, i]) < 1e-12 ? 0 : a[i, n] / a[i, i];
            return coefficients;
        }

        /// <summary>
        /// Value of the polynomial at t (Horner's scheme).
        /// </summary>
        public static double PolynomialEvaluate(this double[] coefficients, double t)
        {
            double result = 0;
            for (int i = coefficients.Length - 1; i >= 0; i--)
                result = result * t + coefficients[i];
            return result;
        }
    }
}
