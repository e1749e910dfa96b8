/*
 * Keeps a humanoid in place by moving its hips bone so that the center of mass sits at a fixed
 * point in the entity's local space. Execute skips zero or negative enforcement. It then calls the
 * static Run with the serialized Position, LockVertical and UseCenterOfMass settings, using
 * enforcement as the weight. Run builds the target in the entity's local frame and can replace its
 * height with one taken from the lowest bone collider. It then blends the hips' world position
 * toward that target.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation;
using Entities.Components;
using Entities.Components.Physics;
using Entities.Persistence;
using Entities.Physics;
using EntityTypes.Animation;
using MessagePack;
using DataAttribute = EntityTypes.ExposedDetails.Attributes.ExposedPropertyAttribute;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class TreadmillConstraint : ComponentConstraint<NewtonComponent>
    {
        /// <summary>
        /// Pairs a bone collider with its AABB, which is read once and reused in both passes.
        /// </summary>
        private struct ColliderAndBounds
        {
            public ICollider collider;
            public Bounds bounds;
        }

        public static bool showDebug = false;

        [IgnoreMember]
        public override string FriendlyName => "Treadmill";
        [IgnoreMember]
        public override int componentCount => 1;

        /// <summary>
        /// The target for the center of mass, in the entity's local space.
        /// </summary>
        [Key("position")]
        [DataAttribute(name: "Position")]
        public Vector3 Position = new Vector3(0, 1, 0);

        /// <summary>
        /// When true, the target height comes from Position rather than from the lowest collider.
        /// </summary>
        [Key("lockVertical")]
        [DataAttribute(name: "Lock vertical")]
        public bool LockVertical = false;

        /// <summary>
        /// When false, the offset is zero, so the hips themselves are placed at Position.
        /// </summary>
        [Key("useCOM")]
        [DataAttribute(name: "Use Center of Mass")]
        public bool UseCenterOfMass = true;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            if (enforcement <= 0) return;

            var component = constrainedComponent.GetReferencedComponent(animatables);
            if (component != null) Run(component, Position, LockVertical, UseCenterOfMass, enforcement);
        }

        public static void Run(NewtonComponent newton, Vector3 modelposition, bool LockVertical, bool useCOM, float weight)
        {
            var realSource = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.Hips);
            var feetReferencePosition = realSource.transform.position;
            // This offset from the hips to the center of mass is moved into the entity's local
            // frame, so subtracting it from modelposition gives the hips target in that frame.
            var centerOfMass = useCOM
                ? newton.GetCenterOfMass() - feetReferencePosition
                : Vector3.Zero;

            var transform = newton.entity.transform;
            centerOfMass = transform.InverseTransformVector(centerOfMass);

            var targetPosition = modelposition - centerOfMass;


            if (!LockVertical)
            {
                var distance = float.MaxValue;

                var boundsAndColliders = new List<ColliderAndBounds>();
                foreach (var entry in newton.boneMeshColliders)
                {
                    var bone = entry.Value.component;
                    if (bone != null)
                    {
                        boundsAndColliders.Add(new ColliderAndBounds() { collider = bone, bounds = bone.GetAABB() });
                    }
                }

                // The box that reaches lowest becomes the reference. Only boxes that start below
                // its top are tested with the exact LowestPoint, so colliders lying wholly above
                // it are skipped.
                var reference = boundsAndColliders[0].bounds;
                foreach (var boundsAndCollider in boundsAndColliders)
                {
                    var bounds = boundsAndCollider.bounds;

                    if (bounds.Min.Y < reference.Min.Y)
                    {
                        reference = boundsAndCollider.bounds;
                    }
                }

                var reachedAbove = reference.Max.Y;

                foreach (var boundsAndCollider in boundsAndColliders)
                {
                    var bounds = boundsAndCollider.bounds;

                    if (bounds.Min.Y < reachedAbove)
                    {
                        var lowestPoint = boundsAndCollider.collider.LowestPoint();

                        if (lowestPoint.Y < distance)
                        {
                            distance = lowestPoint.Y;
                        }
                    }
                }

                // For example, hips at world Y 1.0 and a lowest point at 0.1 give Y 0.9. For an
                // entity at the origin with no rotation or scale, the hips land at 0.9, which puts
                // the lowest point at local Y 0.
                var expectedPosition = feetReferencePosition - new Vector3(0, distance, 0);

                expectedPosition = transform.InverseTransformPoint(expectedPosition);
                targetPosition.Y = expectedPosition.Y;
            }

            if (showDebug)
            {
                EntitiesGizmo.DrawLine("", realSource.transform.position, targetPosition, new System.Numerics.Vector4(1f, 0f, 1f, 1f));
            }

            // A weight of 1 moves the hips fully onto the target and 0 leaves them where they are;
            // Run itself does not check the weight's range.
            realSource.transform.position = Vector3.Lerp(feetReferencePosition, transform.TransformPoint(targetPosition), weight);
        }
    }
}
