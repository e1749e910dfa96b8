/*
 * Supplies an IK target orientation from a referenced TransformComponent, falling back to the
 * identity quaternion when no component is referenced.
 */
using System.Numerics;
using Entities.Components.Reference;
using Entities.Pipeline;
using MessagePack;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components.Animation.IK
{
    class OrientationContraintComponent : EntityComponent, IOrientationConstraint
    {
        [IgnoreMember]
        public override string FriendlyName => "Orientation Contraint";
        
        [IgnoreMember]
        [ExposedProperty("target")]
        public ComponentReference<TransformComponent> Target { get; set; } = new ComponentReference<TransformComponent>();

        public OrientationContraintComponent() : base() { }
        
        /// <summary>
        /// Reads the referenced component's rotation on each call, so the result follows that
        /// transform as it changes.
        /// </summary>
        public Quaternion TargetOrientation()
        {
            if (Target.component != null)
                return Target.component.rotation;
            return Quaternion.Identity;
        }
    }
}
