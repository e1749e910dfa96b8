using MessagePack;
using System;
using System.Numerics;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;
using Entities.Persistence;
using Entities.Physics;

namespace Entities.Components.Physics
{
    /// <summary>
    /// Sphere collider with a local centre; the radius scales by the X part of the lossy scale
    /// only.
    /// </summary>
    public class SphereColliderComponent : BaseColliderComponent
    {
        [ExposedProperty("Center")]
        [Key("center")]
        public Vector3 Center;

        [ExposedProperty("Radius")]
        [Key("radius")]
        public float Radius;

        #region Temporary
        [IgnoreMember] public Vector3 Point => entity.transform.TransformPoint(Center);
        [IgnoreMember] public float WorldScaleRadius => MathF.Abs(Radius * entity.transform.lossyScale.X);

        [IgnoreMember] public override string FriendlyName => "Sphere Collider";
        #endregion

        /// <summary>
        /// A cube with half-size of one world radius around the world centre.
        /// </summary>
        public override Bounds GetAABB()
        {
            return new Bounds(Point) { Extents = Vector3.One * WorldScaleRadius };
        }

        public override Vector3 LowestPoint()
        {
            Vector3 point = Point;
            point.Y -= WorldScaleRadius;
            return point;
        }

        /// <summary>
        /// The point and normal are filled in even on a miss, from distance -1; read them only when
        /// this returns true.
        /// </summary>
        public override bool IntersectRay(out Vector3 intersectPoint, out Vector3 intersectNormal, out float distance, Ray ray)
        {
            distance = Raycast01(ray);
            intersectPoint = ray.GetPoint(distance);
            intersectNormal = Vector3.Normalize(intersectPoint - Point);
            return distance > 0;
        }

        /// <summary>
        /// Assumes a unit-length ray direction. Returns the near hit parameter; from inside the
        /// sphere it returns the exit point instead.
        /// </summary>
        float Raycast01(Ray ray)
        {
            Vector3 position = ray.position;
            Vector3 direction = ray.direction;
            Vector3 c = Point;
            float radius = WorldScaleRadius;
            // so, there are three states here:
            // Entirely passing through, in which there is an intersection
            // Tangent, in which -k sqrt(d^2-a^2) == 0
            // In which there is a gap between the ray and the sphere, do not target or hit
            // In a terrible realization, this is a quadratic equation but with only two options, because 
            // it can be a two point or one point hit. 
            Vector3 t = c - position;
            float mag = t.X * t.X + t.Y * t.Y + t.Z * t.Z;
            float pyth = Vector3.Dot(t, direction);
            // When the ray misses, this takes the square root of a negative number and gives NaN.
            // The test below returns -1 before the result is used.
            float sqrt = (float)Math.Sqrt(mag - pyth * pyth);
            float sqrtprox = (float)Math.Sqrt(radius * radius - sqrt * sqrt);

            if (radius * radius - mag + pyth * pyth < 0)
            {
                return -1;
            }
            else if (mag < radius * radius) // If the sqrt value is less, it is Inside and will bug out here.
            {
                return pyth + sqrtprox;
            }

            return pyth - sqrtprox;
        }

        /// <summary>
        /// Drawn whether or not the collider is selected.
        /// </summary>
        public override void OnGizmoDraw(bool selected)
        {
            EntitiesGizmo.DrawSphere("", Point, WorldScaleRadius, new Color(1, 1, 0, 1));
        }
    }
}
