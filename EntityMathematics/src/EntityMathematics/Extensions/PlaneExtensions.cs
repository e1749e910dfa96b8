using System.Numerics;

namespace EntityMathematics.Extensions
{
    public static class PlaneExtensions
    {
        /// <summary>
        /// Sets a plane using a point that lies within it along with a normal to orient it.
        /// </summary>
        public static Plane MakeAPlane(Vector3 pointOnPlane, Vector3 normal)
        {
            // Stores D as minus the dot of point and normal, so Normal·x + D is zero for every
            // point x on the plane; the normal is used as given, not normalized.
            return new Plane(normal, -(pointOnPlane.X * normal.X + pointOnPlane.Y * normal.Y + pointOnPlane.Z * normal.Z));
        }

        /// <summary>
        /// Intersects a ray with the plane.
        /// </summary>
        public static bool Raycast(this Plane plane, Ray ray, out float enter)
        {
            float a = Vector3.Dot(ray.direction, plane.Normal);
            float b = -Vector3.Dot(ray.position, plane.Normal) - plane.D;
            // A ray parallel to the plane gives a zero denominator; reports no hit with enter set
            // to zero.
            if (System.Math.Abs(a) <= float.Epsilon)
            {
                enter = 0f;
                return false;
            }
            // Enter is the ray parameter of the hit, in units of the direction's length; hits at
            // or behind the origin return false but still set enter.
            enter = b / a;
            return enter > 0f;
        }

        /// <summary>
        /// Normalizes the normal but adds D unscaled, so the result equals a true distance only
        /// when the stored normal already has unit length.
        /// </summary>
        public static float Distance(this Plane plane, Vector3 p)
        {
            Vector3 N = Vector3.Normalize(plane.Normal);
            return p.X * N.X + p.Y * N.Y + p.Z * N.Z + plane.D;
        }

        public static Vector3 Project(this Plane plane, Vector3 p)
        {
            Vector3 N = Vector3.Normalize(plane.Normal);
            float dist = p.X * N.X + p.Y * N.Y + p.Z * N.Z + plane.D;
            // Moves the point along the unit normal by the value computed above.
            return p - N * dist;
        }
    }
}
