/*
 * Acts as a rotation limit that pins a joint to one stored local rotation whatever rotation it is
 * given; the stored value can be captured from the entity, reset to identity, or written back to
 * the transform.
 */
using System.Numerics;
using Entities.Components.Reference;
using Entities.Pipeline;
using MessagePack;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components.Animation.IK
{
    public class StaticLimitComponent : EntityComponent, IRotationLimit
    {
        [IgnoreMember]
        public override string FriendlyName => "Static Limit";

        [Key("rotation")]
        public Quaternion Rotation { get; set; } = Quaternion.Identity;

        public StaticLimitComponent() : base() { }

        [ExposedMethod]
        public void UseCurrentRotation()
        {
            // Captures the local rotation, matching what ApplyLimitToTransfrom writes back.
            Rotation = entity.transform.localRotation;
        }

        [ExposedMethod]
        public void UseZeroRotation()
        {
            Rotation = Quaternion.Identity;
        }

        /// <summary>
        /// The input is ignored, so every rotation maps to Rotation.
        /// </summary>
        public Quaternion ApplyLimitLocal(Quaternion a) => Rotation;

        public void ApplyLimitToTransfrom()
        {
            entity.transform.localRotation = Rotation;
        }

        public void Reset() => throw new System.NotImplementedException();
    }
}
