using System;
using System.Numerics;

namespace EntityMathematics.Extensions
{
    /// <summary>
    /// Extension calls on the System.Numerics types. Angles are in degrees (Rad where named).
    /// Euler angles apply Z first, then X, then Y (roll, pitch, yaw). Matrices built and read here
    /// hold column vectors: translation sits in M14, M24, M34 and points are multiplied on the right.
    /// </summary>
    public static class NumericsExtension
    {
        public static Vector3 MultiplyWithVector(this Quaternion rotation, Vector3 vector) => Vector3.Transform(vector, rotation);

        public static float Angle(this Vector3 from, Vector3 to) => Vector3Extensions.Angle(from, to);

        public static float SignedAngle(this Vector3 from, Vector3 to, Vector3 axis) => Vector3Extensions.SignedAngle(from, to, axis);

        public static Quaternion FromToRotation(this Vector3 fromDirection, Vector3 toDirection) => Vector3Extensions.FromToRotation(fromDirection, toDirection);

        public static float Magnitude(this Vector2 vector) => vector.Length();

        public static float Magnitude(this Vector3 vector) => vector.Length();

        public static Vector3 Clone(this Vector3 vector) => new Vector3(vector.X, vector.Y, vector.Z);

        public static Quaternion Invert(this Quaternion rotation) => Quaternion.Inverse(rotation);

        public static float ToDegrees(this float radians) => radians * Mathf.Rad2Deg;

        /// <summary>
        /// Rotation of angle degrees around axis; the axis need not be unit length, and a zero
        /// axis gives the rotation with no turn.
        /// </summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float sqrLength = axis.LengthSquared();
            if (sqrLength > Vector3Extensions.kEpsilonNormalSqrt)
                axis /= (float)Math.Sqrt(sqrLength);
            return Quaternion.CreateFromAxisAngle(axis, angle * Mathf.Deg2Rad);
        }

        public static Quaternion Euler(float x, float y, float z) => Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad);

        public static Quaternion Euler(this Vector3 euler) => Euler(euler.X, euler.Y, euler.Z);

        /// <summary>
        /// Inverse of Euler, in radians, each angle in -PI..PI.
        /// </summary>
        public static Vector3 ToEulerRad(this Quaternion q)
        {
            float sinX = 2f * (q.W * q.X - q.Y * q.Z);
            float x = (float)Math.Asin(Mathf.Clamp(sinX, -1f, 1f));
            float y, z;
            if (Math.Abs(sinX) > 0.99999f)
            {
                // Looking straight up or down only the difference of yaw and roll is known; it
                // goes to the yaw.
                y = 2f * (float)Math.Atan2(q.Y, q.W);
                z = 0f;
                if (y > Math.PI) y -= 2f * (float)Math.PI;
                else if (y < -Math.PI) y += 2f * (float)Math.PI;
            }
            else
            {
                y = (float)Math.Atan2(2f * (q.W * q.Y + q.X * q.Z), 1f - 2f * (q.X * q.X + q.Y * q.Y));
                z = (float)Math.Atan2(2f * (q.W * q.Z + q.X * q.Y), 1f - 2f * (q.X * q.X + q.Z * q.Z));
            }
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Inverse of Euler, in degrees, each angle in -180..180.
        /// </summary>
        public static Vector3 ToEuler(this Quaternion rotation) => rotation.ToEulerRad() * Mathf.Rad2Deg;

        /// <summary>
        /// Translation, then rotation, then scale, applied to a point on the right.
        /// </summary>
        public static Matrix4x4 ComposeMatrix(this Vector3 translation, Quaternion rotation, Vector3 scale)
        {
            return Matrix4x4.Transpose(Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation) * Matrix4x4.CreateTranslation(translation));
        }

        public static Matrix4x4 ComposeMatrix(this Vector3 translation, Quaternion rotation) => ComposeMatrix(translation, rotation, Vector3.One);

        /// <summary>
        /// Full projective transform of a point (divides by the resulting w).
        /// </summary>
        public static Vector3 MultiplyPoint(this Matrix4x4 m, Vector3 point)
        {
            Vector3 result = MultiplyPoint3x4(m, point);
            float w = m.M41 * point.X + m.M42 * point.Y + m.M43 * point.Z + m.M44;
            return w != 0f ? result / w : result;
        }

        /// <summary>
        /// Affine transform of a point: rotation, scale and translation, no projection.
        /// </summary>
        public static Vector3 MultiplyPoint3x4(this Matrix4x4 m, Vector3 point)
        {
            return new Vector3(
                m.M11 * point.X + m.M12 * point.Y + m.M13 * point.Z + m.M14,
                m.M21 * point.X + m.M22 * point.Y + m.M23 * point.Z + m.M24,
                m.M31 * point.X + m.M32 * point.Y + m.M33 * point.Z + m.M34);
        }

        /// <summary>
        /// Transforms a direction: rotation and scale only, no translation.
        /// </summary>
        public static Vector3 MultiplyPointVector(this Matrix4x4 m, Vector3 vector)
        {
            return new Vector3(
                m.M11 * vector.X + m.M12 * vector.Y + m.M13 * vector.Z,
                m.M21 * vector.X + m.M22 * vector.Y + m.M23 * vector.Z,
                m.M31 * vector.X + m.M32 * vector.Y + m.M33 * vector.Z);
        }

        /// <summary>
        /// Fills the matrix from 16 values row by row (M11, M12, ... M44), the layout of the FBX
        /// SDK's buffers.
        /// </summary>
        public static void CreateMatrixFromBuffer(this ref Matrix4x4 m, ReadOnlySpan<double> buffer)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    m[i, j] = (float)buffer[i * 4 + j];
        }

        /// <summary>
        /// Reverse of Flatten.
        /// </summary>
        public static void Unflatten(this ref Matrix4x4 m, ReadOnlySpan<double> buffer) => CreateMatrixFromBuffer(ref m, buffer);

        /// <summary>
        /// Writes the matrix row by row into 16 values.
        /// </summary>
        public static void Flatten(this Matrix4x4 m, Span<double> buffer)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    buffer[i * 4 + j] = m[i, j];
        }

        public static Vector3 GetVector3(this Vector4 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// Sets the matrix to the rigid transform (rotation, then translation) that carries the
        /// reference points onto the target points; the frame of each set is built from its first
        /// three points, the translation from their centres.
        /// </summary>
        public static void ComputeRigidTransform(this ref Matrix4x4 m, Vector3[] from, Vector3[] to)
        {
            Matrix4x4 Frame(Vector3[] p)
            {
                var x = Vector3.Normalize(p[1] - p[0]);
                var z = Vector3.Normalize(Vector3.Cross(x, p[2] - p[0]));
                var y = Vector3.Cross(z, x);
                return new Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1);
            }
            var rotation = Matrix4x4.Transpose(Frame(from)) * Frame(to);
            Vector3 fromCenter = Vector3.Zero, toCenter = Vector3.Zero;
            for (int i = 0; i < from.Length; i++) fromCenter += from[i] / from.Length;
            for (int i = 0; i < to.Length; i++) toCenter += to[i] / to.Length;
            m = rotation;
            m.Translation = toCenter - Vector3.Transform(fromCenter, rotation);
        }
    }
}
