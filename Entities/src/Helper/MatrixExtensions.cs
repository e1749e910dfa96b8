/*
 * Static helpers for System.Numerics matrices. They provide an inverse, an iterative search for a
 * point whose images under A and B average to nearly the origin, and a line-line intersection that
 * solves X and Y from one 2D system and Z from another.
 */
using System.Numerics;
using EntityMathematics.Extensions;

namespace Entities.Helper
{
    public static class MatrixExtensions
    {
        public static Matrix4x4 Inverse(this Matrix4x4 matrix4X4)
        {
            Matrix4x4.Invert(matrix4X4, out Matrix4x4 invMatrix);

            return invMatrix;
        }

        public static Vector3 FindSharedPivotOfMatricies(Matrix4x4 A, Matrix4x4 B, float maximumError = 0.0005f, int itr = 50)
        {

            Vector3 currentPos = Vector3.Zero;
            Matrix4x4.Invert(A, out var Ainv);
            Matrix4x4.Invert(B, out var Binv);

            for (int i = 0; i < itr; i++)
            {
                var a = A.MultiplyPoint3x4(currentPos);
                var b = B.MultiplyPoint3x4(currentPos);
                var d = (a + b) / 2;
                // Stops once the averaged image is within 0.01 of the origin. With A and B both
                // identity, the first pass returns the origin.
                if (d.Magnitude() < 0.01f) return currentPos;
                var v1 = (Ainv.MultiplyPoint3x4(d) + Binv.MultiplyPoint3x4(d)) / 2;
                currentPos = v1;
            }
            return currentPos;
        }
        public static bool TryIntersect(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4, out Vector3 intersection)
        {
            var a = p2.X - p1.X;
            var b = p2.Y - p1.Y;
            var c = p4.X - p3.X;
            var d = p4.Y - p3.Y;
            var e = p2.Z - p1.Z;
            var f = p4.Z - p3.Z;

            var det = b * c - a * d;
            var det1 = b * f - e * d;

            // s solves the two lines in the XY plane by Cramer's rule and s2 solves them in the YZ
            // plane. Both are parameters along p1 to p2, so X and Y come from s and Z from s2.
            var s = ((p1.X - p3.X) * d + (p3.Y - p1.Y) * c) / det;
            var s2 = ((p3.Z - p1.Z) * d + (p1.Y - p3.Y) * f) / -det1;

            if (float.IsInfinity(s) || float.IsInfinity(s2))
            {
                intersection = Vector3.Zero;
                return false;
            }

            intersection = new Vector3(p1.X + a * s, p1.Y + b * s, p1.Z + e * s2);
            return true;
        }
    }
}
