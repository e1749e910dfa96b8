using System;
using System.Numerics;
using EntityMathematics;

namespace Entities.Physics
{
    /// <summary>
    /// Ray against axis-aligned box, by the slab method.
    /// </summary>
    public static class IntersectRayBox
    {
        /// <summary>
        /// True when the ray hits the box in front of its origin (or starts inside it); gives the
        /// entry point, the normal of the face hit and the distance along the ray direction.
        /// </summary>
        public static bool HitBoundingBox(Bounds box, Ray ray, out Vector3 hitPosition, out Vector3 hitNormal, out float hitDistance)
        {
            hitPosition = Vector3.Zero;
            hitNormal = Vector3.Zero;
            hitDistance = -1;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int nearAxis = 0;
            float nearSign = 0;
            var min = box.Min;
            var max = box.Max;
            for (int axis = 0; axis < 3; axis++)
            {
                float origin = ray.position[axis], direction = ray.direction[axis];
                if (MathF.Abs(direction) < 1e-8f)
                {
                    // Parallel to this slab: a miss unless the origin lies between its planes.
                    if (origin < min[axis] || origin > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - origin) / direction;
                float t2 = (max[axis] - origin) / direction;
                // The near plane of this slab faces against the ray direction.
                float sign = -MathF.Sign(direction);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tNear) { tNear = t1; nearAxis = axis; nearSign = sign; }
                tFar = MathF.Min(tFar, t2);
                if (tNear > tFar || tFar < 0) return false;
            }
            hitDistance = tNear >= 0 ? tNear : 0;
            hitPosition = ray.GetPoint(hitDistance);
            hitNormal[nearAxis] = nearSign;
            return true;
        }
    }
}
