/*
 * Holds the settings for a pole-style rotation limit: an axis plus references to a target and an
 * end-effector transform, all marked with IgnoreMember so MessagePack serialization skips them. As
 * an IRotationLimit, it can be passed to KinematicModelComponent.SetRotationLimit for a joint, and
 * its exposed CreateTarget action makes a target entity on demand.
 */
using System;
using System.Numerics;
using Entities.Components.Reference;
using Entities.Pipeline;
using Entities.Pipeline.Passes;
using MessagePack;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components.Animation.IK
{
    /// <summary>
    /// The limit returns its input unchanged, so it never restricts a rotation.
    /// </summary>
    [Obsolete]
    class PoleLimitComponent : EntityComponent, IRotationLimit
    {
        [IgnoreMember]
        public override string FriendlyName => throw new NotImplementedException();
        
        [IgnoreMember]
        [ExposedProperty("axis")]
        public Vector3 Axis = Vector3.UnitX;

        [IgnoreMember]
        [ExposedProperty("target")]
        public ComponentReference<TransformComponent> target { get; set; } = new ComponentReference<TransformComponent>();

        [IgnoreMember]
        [ExposedProperty("endEffector")]
        public ComponentReference<TransformComponent> endEffector { get; set; } = new ComponentReference<TransformComponent>();

        public PoleLimitComponent() : base() { }

        public Quaternion ApplyLimitLocal(Quaternion quaternion)
        {
            return quaternion;
        }
        
        [ExposedMethod]
        public void CreateTarget()
        {
            // Creates a root entity named after this one at the same position, but only when there
            // is no target yet.
            if (target.component == null)
            {
                var go = EntityFactory.CreateEntityWithTransform($"{entity.name}_Target");
                // The new entity is added as a root of this entity's world rather than as a child,
                // so it does not follow this entity afterwards.
                entity.world.AddEntityAsRoot(go);
                go.transform.position = entity.transform.position;
                // Once target holds a component, later CreateTarget calls skip the null check's
                // branch and create nothing.
                target.component = go.transform;
            }
        }
        
        [ExposedMethod]
        public void GetEndeffector()
        {
        }

        public void Init()
        {
            
        }

        public void ApplyLimitToTransfrom()
        {
            throw new NotImplementedException();
        }

        public void Reset() => throw new NotImplementedException();
    }
}
