/*
 * Abstract base for collider components. It exposes the owning entity's transform and a collider
 * layer that is not serialized and defaults to 1. Bounds, lowest point and ray tests are left to
 * subclasses, and gizmo drawing does nothing unless overridden.
 */
using Entities.Pipeline.Passes;
using System.Numerics;
using Entities.Physics;
using EntityMathematics;
using MessagePack;

namespace Entities.Components.Physics
{
    public abstract class BaseColliderComponent : EntityComponent, ICollider, IGizmoPassHandler
    {
        [IgnoreMember]
        public TransformComponent transform => entity.transform;

        [IgnoreMember]
        public int colliderLayer { get; set; } = 1;

        public abstract Bounds GetAABB();
        public abstract Vector3 LowestPoint();
        public abstract bool IntersectRay(out Vector3 intersectPoint, out Vector3 intersectNormal, out float distance, Ray ray);
        public virtual void OnGizmoDraw(bool selected) { }
    }
}
