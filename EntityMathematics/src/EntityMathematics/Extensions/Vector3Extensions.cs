/*
 * Supplies helpers over System.Numerics.Vector3: unit direction shorthands, magnitude limits,
 * projections, angles, orthonormalization, a point centroid, per-axis Euler angle helpers and
 * points spread over a unit sphere. Dot and SqrMagnitude feed the projection and angle methods,
 * and Angle supplies the unsigned magnitude for SignedAngle and FromToRotation. kEpsilonNormalSqrt
 * is the shared zero threshold for Angle, Angle2 and NormalizeSafe. Every method is static and
 * keeps no state.
 */
using System.Runtime.CompilerServices;
using System.Numerics;

namespace EntityMathematics.Extensions
{
    public static class Vector3Extensions
    {
        /// <summary>
        /// Shorthand for writing new Vector3(0, 0, 1).
        /// </summary>
        public static Vector3 Forward => Vector3.UnitZ;
        /// <summary>
        /// Shorthand for writing new Vector3(0, 0, -1).
        /// </summary>
        public static Vector3 Back => -Vector3.UnitZ;
        /// <summary>
        /// Shorthand for writing new Vector3(1, 0, 0).
        /// </summary>
        public static Vector3 Right => Vector3.UnitX;
        /// <summary>
        /// Shorthand for writing new Vector3(0, 1, 0).
        /// </summary>
        public static Vector3 Up => Vector3.UnitY;
        /// <summary>
        /// Shorthand for writing new Vector3(0, -1, 0).
        /// </summary>
        public static Vector3 Down => -Vector3.UnitY;
        /// <summary>
        /// Shorthand for writing new Vector3(-1, 0, 0).
        /// </summary>
        public static Vector3 Left => -Vector3.UnitX;
        /// <summary>
        /// Angle and Angle2 compare |from|·|to| against this value, and NormalizeSafe compares a
        /// squared length; anything at or below it counts as zero.
        /// </summary>
        public const float kEpsilonNormalSqrt = 1e-15f;

        /// <summary>
        /// Squared lengths are compared so the square root is taken only when scaling is needed.
        /// For (3,4,0) with max 2: 25 &gt; 4, factor 2/5 = 0.4, result (1.2,1.6,0).
        /// </summary>
        public static Vector3 ClampMagnitude(this Vector3 vector3, float maxMagnitude)
        {
            float sqrMagnitude = vector3.LengthSquared();
            Vector3 result = vector3.Clone();
            if (sqrMagnitude > maxMagnitude * maxMagnitude)
            {
                result = result.Scale(maxMagnitude / (float)System.Math.Sqrt(sqrMagnitude));
            }
            return result;
        }

        /// <summary>
        /// This mirrors ClampMagnitude from below. For (0.3,0.4,0) with min 1: 0.25 &lt; 1, factor
        /// 1/0.5 = 2, result (0.6,0.8,0).
        /// </summary>
        public static Vector3 MinimumMagnitude(this Vector3 vector3, float minMagnitude)
        {
            float sqrMagnitude = vector3.LengthSquared();
            Vector3 result = vector3.Clone();
            if (sqrMagnitude < minMagnitude * minMagnitude)
            {
                result = result.Scale(minMagnitude / (float)System.Math.Sqrt(sqrMagnitude));
            }
            return result;
        }

        /// <summary>
        /// Vector3 is a struct passed by value, so the multiplications change only the local copy,
        /// which is then returned.
        /// </summary>
        public static Vector3 Scale(this Vector3 vector3, float factor)
        {
            vector3.X *= factor;
            vector3.Y *= factor;
            vector3.Z *= factor;
            return vector3;
        }

        public static Vector3 Scale(this Vector3 a, Vector3 b)
        {
            return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        }
        /// <summary>
        /// Divides each component, undoing Scale(a, b) when no component of b is zero.
        /// </summary>
        public static Vector3 UnScale(this Vector3 a, Vector3 b)
        {
            return new Vector3(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
        }
        public static bool IsVectorValid(this Vector3 vector)
        {
            return (!float.IsNaN(vector.X) && !float.IsNaN(vector.Y) && !float.IsNaN(vector.Z) && !float.IsInfinity(vector.X) && !float.IsInfinity(vector.Y) && !float.IsInfinity(vector.Z));
        }

        /// <summary>
        /// onNormal need not be unit length: dividing by its squared length does the normalizing.
        /// (2,3,0) onto (0,2,0) gives dot 6, squared length 4, result (0,3,0); a near-zero normal
        /// yields zero.
        /// </summary>
        public static Vector3 Project(this Vector3 vector, Vector3 onNormal)
        {
            float sqrLength = Dot(onNormal, onNormal);
            if (sqrLength < float.Epsilon)
                return Vector3.Zero;

            float dot = Dot(vector, onNormal);
            return new Vector3(onNormal.X * dot / sqrLength, onNormal.Y * dot / sqrLength, onNormal.Z * dot / sqrLength);
        }

        /// <summary>
        /// Subtracts the component along planeNormal, as Project computes it. (2,3,0) with normal
        /// (0,2,0) gives (2,0,0); a near-zero normal returns the input unchanged.
        /// </summary>
        public static Vector3 ProjectOnPlane(this Vector3 vector, Vector3 planeNormal)
        {
            float sqrLength = Dot(planeNormal, planeNormal);
            if (sqrLength < float.Epsilon)
                return vector;

            float dot = Dot(vector, planeNormal);
            return new Vector3(vector.X - planeNormal.X * dot / sqrLength, vector.Y - planeNormal.Y * dot / sqrLength, vector.Z - planeNormal.Z * dot / sqrLength);
        }

        public static float Dot(Vector3 lhs, Vector3 rhs)
        {
            return lhs.X * rhs.X + lhs.Y * rhs.Y + lhs.Z * rhs.Z;
        }

        public static float SqrMagnitude(this Vector3 vector)
        {
            return vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z;
        }

        /// <summary>
        /// The square root of the product of squared lengths equals |from|·|to|, and the clamp
        /// keeps Acos defined when rounding pushes the cosine past ±1. (1,0,0) and (0,1,0) give
        /// cosine 0 and 90 degrees.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = (float)System.Math.Sqrt(SqrMagnitude(from) * SqrMagnitude(to));
            if (denominator < kEpsilonNormalSqrt)
                return 0f;

            float cosine = Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f);
            return (float)System.Math.Acos(cosine) * 57.29578f;
        }

        /// <summary>
        /// Same steps as Angle, but the result stays in radians, so (1,0,0) and (0,1,0) give about
        /// 1.5708.
        /// </summary>
        public static float Angle2(Vector3 from, Vector3 to)
        {
            float denominator = (float)System.Math.Sqrt(SqrMagnitude(from) * SqrMagnitude(to));
            if (denominator < kEpsilonNormalSqrt)
                return 0f;

            float cosine = Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f);
            return (float)System.Math.Acos(cosine);
        }


        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            // The axis affects only the sign: from X to Y about Z gives +90, about -Z gives -90,
            // and a cross product perpendicular to axis counts as positive.
            float unsignedAngle = Angle(from, to);

            Vector3 cross_a_b = Vector3.Cross(from, to);
            // Positive when turning from onto to is a turn about axis, negative when it is a turn
            // about -axis; the magnitude always stays in 0 to 180 degrees.
            float sign = Vector3.Dot(cross_a_b, axis) < 0 ? -1.0f : 1.0f;
            return unsignedAngle * sign;
        }

        /// <summary>
        /// The tangent is replaced by its unit part perpendicular to the normal. With normal
        /// (0,2,0) and tangent (1,1,0), the normal becomes (0,1,0), the binormal (0,0,-1) and the
        /// tangent (1,0,0).
        /// </summary>
        public static void OrthoNormalize(ref Vector3 normal, ref Vector3 tangent)
        {
            normal = Vector3.Normalize(normal);

            Vector3 binormal = Vector3.Cross(normal, tangent);
            binormal = Vector3.Normalize(binormal);
            tangent = Vector3.Cross(binormal, normal);
        }

        /// <summary>
        /// Scales v in place and returns true; when its squared length is at most
        /// kEpsilonNormalSqrt, it leaves v untouched and returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool NormalizeSafe(ref this Vector3 v)
        {
            float sqdist = v.LengthSquared();
            if (sqdist > kEpsilonNormalSqrt)
            {
                float invlen = 1f / (float)System.Math.Sqrt(sqdist);
                v.X *= invlen;
                v.Y *= invlen;
                v.Z *= invlen;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Combines the unsigned angle in degrees from Angle with the cross product as axis. The
        /// axis is not normalized here, and it is zero when the two directions are parallel or
        /// opposite.
        /// </summary>
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            float angle = Angle(fromDirection, toDirection);
            var axis = Vector3.Cross(fromDirection, toDirection);
            return NumericsExtension.AngleAxis(angle, axis);
        }

        /// <summary>
        /// Produces the arithmetic mean of the points, while null or empty input yields zero.
        /// (0,0,0) and (2,4,6) give (1,2,3).
        /// </summary>
        public static void ComputePointsCenter(out Vector3 center, Vector3[] points)
        {
            if (points == null || points.Length == 0)
            {
                center = Vector3.Zero;
                return;
            }

            var sum = Vector3.Zero;
            int count = points.Length;

            for (int i = 0; i < count; i++)
            {
                sum.X += points[i].X;
                sum.Y += points[i].Y;
                sum.Z += points[i].Z;
            }

            center = new Vector3
            {
                X = sum.X / count,
                Y = sum.Y / count,
                Z = sum.Z / count
            };
        }


        /// <summary>
        /// Applies Mathf.NearestAngle to each Euler component on its own, so the axes are not
        /// coupled.
        /// </summary>
        public static Vector3 NearestEuler(Vector3 from, Vector3 to)
        {
            return new Vector3(Mathf.NearestAngle(from.X, to.X), Mathf.NearestAngle(from.Y, to.Y), Mathf.NearestAngle(from.Z, to.Z));
        }

        /// <summary>
        /// Applies Mathf.LerpAngleValue to each component with the same amount, treating the three
        /// Euler angles independently.
        /// </summary>
        public static Vector3 LerpEuler(Vector3 from, Vector3 to, float amount)
        {
            return new Vector3(Mathf.LerpAngleValue(from.X, to.X, amount), Mathf.LerpAngleValue(from.Y, to.Y, amount), Mathf.LerpAngleValue(from.Z, to.Z, amount));
        }

        /// <summary>
        /// Heights run evenly from 1 to -1, radius √(1 - y²) keeps each point on the unit sphere,
        /// and each step turns the azimuth by the golden angle phi ≈ 2.4 rad.
        /// </summary>
        public static Vector3[] Fibonacci_Sphere(int samples = 1000)
        {
            Vector3[] points = new Vector3[samples];

            float phi = Mathf.PI * (float)(3 - System.Math.Sqrt(5)); // Golden angle

            for (int i = 0; i < samples; i++)
            {
                // For samples = 3, y is 1, 0 and -1, giving points (0,1,0), about (-0.737,0,0.676)
                // at theta ≈ 2.4, and (0,-1,0).
                double y = 1 - (i / (samples - 1f)) * 2; // uniform distribution of height
                double radius = System.Math.Sqrt(1 - y * y); // radius at that height

                double theta = phi * i; // golden angle spacing

                double x = System.Math.Cos(theta) * radius;
                double z = System.Math.Sin(theta) * radius;

                points[i] = new Vector3((float)x, (float)y, (float)z);
            }

            return points;
        }

        /// <summary>
        /// Checks if two vectors are equal given a maximum precision epsilon
        /// </summary>
        public static bool AreEqualWithinPrecision(Vector3 a, Vector3 b, float EPS = 0.0001f) => (a - b).LengthSquared() < EPS;
    }
}
