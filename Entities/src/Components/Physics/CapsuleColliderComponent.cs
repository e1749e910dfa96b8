using Serilog;
using MessagePack;
using System;
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;
using Entities.Pipeline.Passes;
using Entities.Persistence;
using Entities.Helper;
using Entities.Physics;
using EntityMathematics.Extensions;
using EntityTypes.Color;

namespace Entities.Components.Physics
{
    /// <summary>
    /// Capsule along one local axis: two sphere centres joined by a segment, with a world-scaled
    /// radius.
    /// </summary>
    public class CapsuleColliderComponent : BaseColliderComponent, IGizmoPassHandler
    {
        /// <summary>
        /// Only the X part of the lossy scale scales the radius; a negative scale is made positive.
        /// </summary>
        [IgnoreMember] public float WorldScaleRadius => MathF.Abs(Radius * entity.transform.lossyScale.X);

        /// <summary>
        /// Turns Direction 0, 1, 2 into the local X, Y or Z unit axis. Any other value gives a zero
        /// axis, so both sphere centres fall on the centre.
        /// </summary>
        [IgnoreMember] public Vector3 Axis => new Vector3(Direction == 0 ? 1 : 0, Direction == 1 ? 1 : 0, Direction == 2 ? 1 : 0);
    
        [ExposedProperty("Center")]
        [Key("center")]
        public Vector3 Center = Vector3.Zero;
        
        [ExposedProperty("Height")]
        [Key("height")]
        public float Height = 1;
        
        [ExposedProperty("Direction")]
        [Key("direction")]
        public int Direction = 0; // Local axis [0,2]: X, Y, Z
        
        [ExposedProperty("Radius")]
        [Key("radius")]
        public float Radius = 0.5F;

        [IgnoreMember] public override string FriendlyName => "Capsule Collider";

        /// <summary>
        /// Box around both sphere centres, grown on every side by the radius.
        /// </summary>
        public override Bounds GetAABB()
        {
            Spheres(out Vector3 sphereA, out Vector3 sphereB);
            Bounds aabb = new Bounds(sphereA);
            aabb.Encapsulate(sphereB);
            aabb.Expand(WorldScaleRadius);
            return aabb;
        }

        /// <summary>
        /// Each sphere centre is Height/2 - Radius, but not less than 0, from the centre along the
        /// axis. Example: Height 1, Radius 0.5 puts both centres on the centre.
        /// </summary>
        internal void Spheres(out Vector3 sphereA, out Vector3 sphereB)
        {
            Vector3 axis = Axis;
            float localHalfCenter = MathF.Max(Height / 2 - Radius, 0f);
            Vector3 localCenter = entity.transform.TransformPoint(Center);
            sphereA = localCenter + entity.transform.TransformVector(axis * localHalfCenter);
            sphereB = localCenter + entity.transform.TransformVector(-axis * localHalfCenter);
        }

        /// <summary>
        /// Takes the lower sphere centre and steps one world radius straight down.
        /// </summary>
        public override Vector3 LowestPoint()
        {
            Spheres(out Vector3 sphereA, out Vector3 sphereB);
            Vector3 lowestSphere = sphereA.Y < sphereB.Y ? sphereA : sphereB;

            lowestSphere.Y -= WorldScaleRadius;
            return lowestSphere;
        }

        /// <summary>
        /// A hit needs a positive ray parameter. The point, normal and distance are still filled in
        /// on a miss, from t=-1, so read them only when this returns true.
        /// </summary>
        public override bool IntersectRay(out Vector3 intersectPoint, out Vector3 intersectNormal, out float distance, Ray ray)
        {
            Spheres(out Vector3 sphereA, out Vector3 sphereB);
            Vector3 rayOrigin = ray.position;
            Vector3 rayDirection = ray.direction;
            float radius = WorldScaleRadius;

            float capIntersect = capsule_capsule_check(rayOrigin, rayDirection, in sphereA, in sphereB, in radius);
            intersectPoint = ray.GetPoint(capIntersect);

            // The normal is left unnormalized: it runs from the nearest point on the core segment
            // to the hit, so its length is about the radius.
            intersectNormal = intersectPoint - intersectPoint.ClampPointToLine(sphereA, sphereB);
            distance = Vector3.Distance(ray.position, intersectPoint);
            return capIntersect > 0;
        }

        /// <summary>
        /// Returns the ray parameter of the first hit, or -1 on a miss. The body test assumes a
        /// unit-length ray direction.
        /// </summary>
        private float capsule_capsule_check(Vector3 rayOrigin, Vector3 rayDirection, in Vector3 capsuleStart, in Vector3 capsuleEnd, in float capsuleRadius)
        {
            Vector3 relA = capsuleEnd - capsuleStart;
            Vector3 relO = rayOrigin - capsuleStart;
            // relA - start to end; rayDir - ray distance; relO - capsule start to ray origin.
            // Solves for the parameter, t, of the ray direction where it's closest to vector relA:
            // https://www.wolframalpha.com/input/?i=solve+(L0+%2B+t*d+-+a)+*+A+%3D+0,+where+A%3D(b-a),+for+t
            float relALengthSquared = Vector3.Dot(relA, relA);
            float dirRelADot = Vector3.Dot(relA, rayDirection);
            float relALengthMultRelO = Vector3.Dot(relA, relO);
            float dirRelODot = Vector3.Dot(rayDirection, relO);
            float relOLenghtSquared = Vector3.Dot(relO, relO);
            // a is zero when the ray runs parallel to the axis; the division below then yields
            // infinity or NaN.
            float a = relALengthSquared - dirRelADot * dirRelADot;
            float b = relALengthSquared * dirRelODot - relALengthMultRelO * dirRelADot;
            float c = relALengthSquared * relOLenghtSquared - relALengthMultRelO * relALengthMultRelO - capsuleRadius * capsuleRadius * relALengthSquared;
            float discriminant = b * b - a * c;
            if (discriminant >= 0)
            {
                float t = (-b - MathF.Sqrt(discriminant)) / a;
                // u is the hit's position along the axis scaled by its squared length; 0 < u <
                // relALengthSquared means it lies on the cylinder between the caps.
                float u = relALengthMultRelO + t * dirRelADot;
                if (u > 0 && u < relALengthSquared)
                    return t;

                // Otherwise the end-cap sphere nearer the hit is tested: the start sphere when u
                // <= 0, the end sphere otherwise.
                Vector3 sphereEnd = u <= 0 ? relO : rayOrigin - capsuleEnd;
                // We try to get the closest distance between the ray rayDirection and whichever sphere we're closest to.
                b = Vector3.Dot(rayDirection, sphereEnd);
                c = Vector3.Dot(sphereEnd, sphereEnd) - capsuleRadius * capsuleRadius;
                discriminant = b * b - c;
                // Needs a strictly positive discriminant, so a ray that only grazes a cap counts
                // as a miss.
                if (discriminant > 0)
                    return -b - MathF.Sqrt(discriminant);
            }

            return -1;
        }

        /// <summary>
        /// Not called within this class.
        /// </summary>
        float Raycast01(Ray ray, Vector3 c)
        {
            // so, there are three states here:
            // Entirely passing through, in which there is an intersection
            // Tangent, in which -k sqrt(d^2-a^2) == 0
            // In which there is a gap between the ray and the sphere, do not target or hit
            // In a terrible realization, this is a quadratic equation but with only two options, because 
            // it can be a two point or one point hit. 
            float e = WorldScaleRadius;
        
            Vector3 t = c - ray.position;
            float mag = t.X * t.X + t.Y * t.Y + t.Z * t.Z;
            float pyth = Vector3.Dot(t, ray.direction);
            float sqrt = (float)Math.Sqrt(mag - pyth * pyth);
            float sqrtprox = (float)Math.Sqrt(e * e - sqrt * sqrt);

            if(e*e - mag + pyth * pyth < 0)
            {
                return -1;
            }
            else if(mag < e * e) // If the sqrt value is less, it is Inside and will bug out here.
            {
                return pyth + sqrtprox;
            }

            return pyth - sqrtprox;
        }

        /// <summary>
        /// Draws four half-circle arcs over the caps, a full ring at each sphere centre, and four
        /// edge lines joining the spheres.
        /// </summary>
        public override void OnGizmoDraw(bool selected)
        {
            Color col = new Color(selected ? 1 : 0, 1, 1);
            Spheres(out Vector3 sphereA, out Vector3 sphereB);
            float radius = WorldScaleRadius;
            Vector3 depth = sphereA - sphereB;
            Vector3 capsuleDir = entity.transform.rotation.MultiplyWithVector(Direction == 1 ? Vector3.UnitZ : Vector3.UnitY);

            Vector3 localA = Vector3.Normalize(capsuleDir) * radius;
            Vector3 localB = Vector3.Normalize(Vector3.Cross(capsuleDir, depth)) * radius;
            
            EntityGizmoShapes.Arc("arc", sphereA, localA, -localB, radius, 0, 180, col, 8, false);
            EntityGizmoShapes.Arc("arc", sphereB, localA, localB, radius, 0, 180, col, 8, false);
            EntityGizmoShapes.Arc("arc", sphereA, localB, localA, radius, 0, 180, col, 8, false);
            EntityGizmoShapes.Arc("arc", sphereB, localB, -localA, radius, 0, 180, col, 8, false);

            EntityGizmoShapes.Arc("arc", sphereA, depth, localA, radius, 0, 360, col, 16, false);
            EntityGizmoShapes.Arc("arc", sphereB, depth, localA, radius, 0, 360, col, 16, false);

            
            EntitiesGizmo.DrawLine("Edge1", sphereA + localA, sphereB + localA, col);
            EntitiesGizmo.DrawLine("Edge2", sphereA - localA, sphereB - localA, col);
            EntitiesGizmo.DrawLine("Edge1", sphereA + localB, sphereB + localB, col);
            EntitiesGizmo.DrawLine("Edge2", sphereA - localB, sphereB - localB, col);
        }
    }
}
