using System.Numerics;
using Entities.Physics;
using EntityMathematics;

namespace Entities.Components.Physics
{
    /// <summary>
    /// A shape on an entity that gives its world-space bounds, its lowest point and ray hits.
    /// </summary>
    public interface ICollider
    {
        int colliderLayer { get; set; }
        Bounds GetAABB();
        Vector3 LowestPoint();
        bool IntersectRay(out Vector3 intersectPoint, out Vector3 intersectNormal, out float distance, Ray ray);
    }
}
