/*
 * Box collider defined by a local center and size on the owning entity. World bounds, the lowest
 * point and ray tests are derived by mapping between the entity's local space and world space
 * through its transform. Ray tests run against an axis-aligned box in local space, so the box
 * follows the entity's rotation and scale without a separate oriented-box test.
 */
using MessagePack;
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;
using Entities.Persistence;
using Entities.Helper;
using Entities.Physics;
using EntityMathematics.Extensions;
using EntityTypes.Color;

namespace Entities.Components.Physics
{
    public class BoxColliderComponent : BaseColliderComponent
    {
        [ExposedProperty("Center")]
        [Key("center")]
        public Vector3 Center;

        [ExposedProperty("Size")]
        [Key("size")]
        public Vector3 Size = new Vector3(0.2f, 0.2f, 0.2f);

        [IgnoreMember]
        public Vector3 Point => entity.transform.TransformPoint(Center);

        [IgnoreMember] public override string FriendlyName => "Box Collider";

        public override Bounds GetAABB()
        {
            // Extents are half of Size scaled by the lossy scale and centred on the world centre,
            // then passed through AABBRotation with the world rotation.
            Bounds u = new Bounds(Point, (Size / 2).Scale(entity.transform.lossyScale));
            return u.AABBRotation(entity.transform.rotation);
        }

        public override Vector3 LowestPoint()
        {
            Vector3 point = Point;

            Vector3 extents = Size / 2;
            // This is world down expressed in local space. For every axis where it is negative the
            // extent is negated, which picks the box corner lying furthest down. Unrotated, the
            // offset is (Size.X/2, -Size.Y/2, Size.Z/2) before TransformVector, e.g. (0.1, -0.1,
            // 0.1) for the default size.
            Vector3 localDown = entity.transform.InverseTransformVector(-Vector3.UnitY);
            if(localDown.X < 0)
                extents.X = -extents.X;

            if(localDown.Y < 0)
                extents.Y = -extents.Y;
            
            if(localDown.Z < 0)
                extents.Z = -extents.Z;

            Vector3 lowestpos = entity.transform.TransformVector(extents);
            
            return point + lowestpos;
        }

        public override bool IntersectRay(out Vector3 intersectPoint, out Vector3 intersectNormal, out float distance, Ray ray)
        {
            Vector3 origin = transform.worldToLocalMatrix.MultiplyPoint(ray.position);
            Vector3 direction = transform.InverseTransformDirection(ray.direction);
            Ray localSpaceRay = new Ray(origin, direction);

            Bounds localSpaceAABB = new Bounds(Center, Size / 2);
            bool isIntersect = IntersectRayBox.HitBoundingBox(localSpaceAABB, localSpaceRay, out Vector3 hitPosition, out Vector3 hitNormal, out float hitDistance);

            // Hit data is mapped back to world space and the distance is remeasured there from the
            // world ray origin; a miss reports zero vectors and a distance of -1.
            intersectPoint = isIntersect ? transform.TransformPoint(hitPosition) : Vector3.Zero;
            intersectNormal = isIntersect ? transform.TransformDirection(hitNormal) : Vector3.Zero;
            distance = isIntersect ? Vector3.Distance(ray.position, intersectPoint) : -1;
            return isIntersect;
        }

        public override void OnGizmoDraw(bool selected)
        {
            // Drawn only while selected, in half-transparent red.
            if(selected)
                EntityGizmoShapes.DrawWireBox(entity.name, entity.transform.localToWorldMatrix, Center, Size, new Color(1, 0, 0, 0.5F));
        }
    }
}
