using System;
using System.Numerics;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// Conversions from the frames sensors report in to the entities' frame (Y up, Z forward, X
    /// right, left-handed), and the smoothing and covariance helpers the sensor components use.
    /// </summary>
    public static class SensorFrameExtensions
    {
        /// <summary>
        /// North-East-Down to entities: east becomes X, up (minus down) Y, north Z.
        /// </summary>
        public static Vector3 FromNEDToEntities(this Vector3 v) => new Vector3(v.Y, -v.Z, v.X);

        /// <summary>
        /// The same change of axes for a rotation. The change also swaps handedness, so the
        /// rotation axis turns the other way.
        /// </summary>
        public static Quaternion FromNEDToEntities(this Quaternion q) => new Quaternion(-q.Y, q.Z, -q.X, q.W);

        /// <summary>
        /// Right-handed to left-handed by mirroring Z.
        /// </summary>
        public static Vector3 FlipHandedness(this Vector3 v) => new Vector3(v.X, v.Y, -v.Z);

        public static Quaternion FlipHandedness(this Quaternion q) => new Quaternion(-q.X, -q.Y, q.Z, q.W);

        /// <summary>
        /// Moves current towards target as a critically damped spring that settles in about
        /// smoothTime seconds; velocity carries the spring's speed between calls.
        /// </summary>
        public static float SmoothDampLerp(this float current, float target, ref float velocity, float deltaTime, float smoothTime = 0.1f)
        {
            smoothTime = MathF.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target;
            float temp = (velocity + omega * change) * deltaTime;
            velocity = (velocity - omega * temp) * exp;
            float result = target + (change + temp) * exp;
            // No overshoot past the target.
            if ((target - current > 0f) == (result > target))
            {
                result = target;
                velocity = deltaTime > 0 ? (result - target) / deltaTime : 0f;
            }
            return result;
        }

        /// <summary>
        /// The principal axes of a covariance (its upper 3x3 part, symmetric): row i is the i-th
        /// eigenvector scaled by the square root of its eigenvalue, i.e. the standard deviation
        /// along that axis. Found by Jacobi rotations.
        /// </summary>
        public static Matrix4x4 Eigen(this Matrix4x4 covariance)
        {
            var a = new double[3, 3]
            {
                { covariance.M11, covariance.M12, covariance.M13 },
                { covariance.M21, covariance.M22, covariance.M23 },
                { covariance.M31, covariance.M32, covariance.M33 },
            };
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 32; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-12) break;
                for (int p = 0; p < 2; p++)
                for (int q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(a[p, q]) < 1e-15) continue;
                    double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                    double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int k = 0; k < 3; k++)
                    {
                        double akp = a[k, p], akq = a[k, q];
                        a[k, p] = c * akp - s * akq;
                        a[k, q] = s * akp + c * akq;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        double apk = a[p, k], aqk = a[q, k];
                        a[p, k] = c * apk - s * aqk;
                        a[q, k] = s * apk + c * aqk;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        double vkp = v[k, p], vkq = v[k, q];
                        v[k, p] = c * vkp - s * vkq;
                        v[k, q] = s * vkp + c * vkq;
                    }
                }
            }
            var result = Matrix4x4.Identity;
            for (int i = 0; i < 3; i++)
            {
                float scale = (float)Math.Sqrt(Math.Max(0, a[i, i]));
                // Column i of v is the eigenvector of eigenvalue a[i, i].
                result[i, 0] = (float)v[0, i] * scale;
                result[i, 1] = (float)v[1, i] * scale;
                result[i, 2] = (float)v[2, i] * scale;
            }
            return result;
        }
    }
}
