/*
 * Converts direction pairs and matrices into System.Numerics quaternions, and measures or checks
 * quaternions. LookRotation builds an orthonormal basis from a forward and an up direction and
 * turns that rotation matrix into a quaternion; GetQuaternion feeds it two columns of a Matrix4x4.
 * Angle and Angle2 give the angle between two quaternions, AreQuaternionsSimilar compares them
 * against a fixed dot threshold, and IsQuaternionValid rejects components that cannot hold a
 * rotation.
 */
using System.Numerics;

namespace EntityMathematics.Extensions
{
    public static class QuaternionExtensions
    {
        /// <summary>
        /// Right is up × forward and the true up is forward × right, so up only needs to lie off
        /// the forward line; the three unit axes become the rows m0*, m1* and m2*. For forward
        /// (0,0,1) and up (0,1,0) the axes are X, Y and Z, the trace is 3, root is 2, W is 1 and X,
        /// Y, Z are 0, which is the identity.
        /// </summary>
        public static Quaternion LookRotation(this Vector3 forward, Vector3 up)
        {
            Vector3 forwardAxis = Vector3.Normalize(forward);
            Vector3 rightAxis = Vector3.Normalize(Vector3.Cross(up, forwardAxis));
            Vector3 upAxis = Vector3.Cross(forwardAxis, rightAxis);
            float m00 = rightAxis.X;
            float m01 = rightAxis.Y;
            float m02 = rightAxis.Z;
            float m10 = upAxis.X;
            float m11 = upAxis.Y;
            float m12 = upAxis.Z;
            float m20 = forwardAxis.X;
            float m21 = forwardAxis.Y;
            float m22 = forwardAxis.Z;

            float trace = (m00 + m11) + m22;
            Quaternion quaternion = new Quaternion();

            if (trace > 0f)
            {
                var root = (float)System.Math.Sqrt(trace + 1f);
                quaternion.W = root * 0.5f;
                root = 0.5f / root;
                quaternion.X = (m12 - m21) * root;
                quaternion.Y = (m20 - m02) * root;
                quaternion.Z = (m01 - m10) * root;
                return quaternion;
            }
            // When the trace is ≤ 0, the branch with the largest diagonal entry is taken so the
            // square root and the divisor 0.5/root stay away from zero. Each branch first solves
            // the component tied to that entry.
            if (m00 >= m11 && m00 >= m22)
            {
                var rootX = (float)System.Math.Sqrt(((1f + m00) - m11) - m22);
                var scaleX = 0.5f / rootX;
                quaternion.X = 0.5f * rootX;
                quaternion.Y = (m01 + m10) * scaleX;
                quaternion.Z = (m02 + m20) * scaleX;
                quaternion.W = (m12 - m21) * scaleX;
                return quaternion;
            }
            if (m11 > m22)
            {
                var rootY = (float)System.Math.Sqrt(((1f + m11) - m00) - m22);
                var scaleY = 0.5f / rootY;
                quaternion.X = (m10 + m01) * scaleY;
                quaternion.Y = 0.5f * rootY;
                quaternion.Z = (m21 + m12) * scaleY;
                quaternion.W = (m20 - m02) * scaleY;
                return quaternion;
            }
            var rootZ = (float)System.Math.Sqrt(((1f + m22) - m00) - m11);
            var scaleZ = 0.5f / rootZ;
            quaternion.X = (m20 + m02) * scaleZ;
            quaternion.Y = (m21 + m12) * scaleZ;
            quaternion.Z = 0.5f * rootZ;
            quaternion.W = (m01 - m10) * scaleZ;
            return quaternion;
        }


        /// <summary>
        /// A quaternion whose components are all zero cannot be normalized into a rotation, so it
        /// fails along with NaN and infinite ones.
        /// </summary>
        public static bool IsQuaternionValid(this Quaternion quaternion)
        {
            return (
                !float.IsNaN(quaternion.X) &&
                !float.IsNaN(quaternion.Y) &&
                !float.IsNaN(quaternion.Z) &&
                !float.IsNaN(quaternion.W) &&
                !float.IsInfinity(quaternion.X) &&
                !float.IsInfinity(quaternion.Y) &&
                !float.IsInfinity(quaternion.Z) &&
                !float.IsInfinity(quaternion.W) &&
                !(quaternion.X == 0f && quaternion.Y == 0f && quaternion.Z == 0f && quaternion.W == 0f)
            );
        }

        /// <summary>
        /// The absolute dot treats q and -q as the same rotation, and Min keeps Acos in range under
        /// rounding. Identity against a 90° turn about Z gives dot ≈ 0.7071, Acos 45°, result 90
        /// degrees.
        /// </summary>
        public static float Angle(this Quaternion a, Quaternion b)
        {
            float dot = Quaternion.Dot(a, b);
            return (float)(System.Math.Acos(System.Math.Min(System.Math.Abs(dot), 1f)) * 2.0 * 57.29578f);
        }

        public static float Angle2(this Quaternion a, Quaternion b)
        {
            float dot = Quaternion.Dot(a, b);
            return (float)(2.0 * System.Math.Acos(System.Math.Min(System.Math.Abs(dot), 1f)));
        }

        /// <summary>
        /// There is no absolute value here, so q and -q count as different; a dot of 0.99 matches
        /// about a 16.2° rotation between them.
        /// </summary>
        public static bool AreQuaternionsSimilar(Quaternion a, Quaternion b)
        {
            float dot = Quaternion.Dot(a, b);
            return dot > 0.99f;
        }
        public static Quaternion GetQuaternion(this Matrix4x4 matrix)
        {
            // Treats the third matrix column as forward and the second as up, as ComposeMatrix lays them.
            return LookRotation(new Vector3(matrix.M13, matrix.M23, matrix.M33), new Vector3(matrix.M12, matrix.M22, matrix.M32));
        }
    }

}
