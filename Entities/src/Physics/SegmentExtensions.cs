using System;
using System.Numerics;

namespace Entities.Physics
{
    public static class SegmentExtensions
    {
        /// <summary>
        /// The point on the segment from a to b nearest to point.
        /// </summary>
        public static Vector3 ClampPointToLine(this Vector3 point, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float lengthSquared = ab.LengthSquared();
            if (lengthSquared < 1e-12f) return a;
            float t = Math.Clamp(Vector3.Dot(point - a, ab) / lengthSquared, 0f, 1f);
            return a + ab * t;
        }
    }
}
