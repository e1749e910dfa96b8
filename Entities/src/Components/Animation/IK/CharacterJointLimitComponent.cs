/*
 * Clamps a joint's local rotation within per-axis degree limits by passing it to
 * AzimuthRotation.ApplyLimits. The limits can be measured from the raw rotation or from a captured
 * default rotation. HandleSecondPass and ApplyLimitToTransfrom write the clamped result back onto
 * the entity's transform.
 */
using Entities.Helper;
using EntityTypes.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Numerics;

namespace Entities.Components.Animation.IK
{
    public class CharacterJointLimitComponent : EntityComponent, IRotationLimit
    {
        [IgnoreMember]
        public override string FriendlyName => "Character Joint Limit";

        [Key("defaultrotation")][ExposedProperty("Default")] public Quaternion DefaultRotation = Quaternion.Identity;
        [Key("jointaxis")][ExposedProperty("Axis")] public AzimuthRotation.RollAxis JointAxis;
        [Key("usedefault")][ExposedProperty("Use Default")] public bool UseDefaultRotation = false;
        /// <summary>
        /// The defaults allow ±30 degrees on X and Y and ±45 on Z. The roll axis chosen in
        /// JointAxis is passed along to ApplyLimits with these values.
        /// </summary>
        [Key("min")][ExposedProperty("Minimum Degrees")] public Vector3 Min = new Vector3(-30f, -30f, -45f);
        [Key("max")][ExposedProperty("Maximum Degrees")] public Vector3 Max = new Vector3(30f, 30f, 45f);

        /// <summary>
        /// With a default set, the rotation is first made relative to DefaultRotation (inverse
        /// times input), then clamped, then multiplied back by the default. This way Min and Max
        /// measure deviation from the default pose rather than from identity.
        /// </summary>
        public Quaternion ApplyLimitLocal(Quaternion quaternion)
        {
            if (UseDefaultRotation)
            {
                return DefaultRotation * AzimuthRotation.ApplyLimits(Quaternion.Inverse(DefaultRotation) * quaternion, Min, Max, JointAxis);
            }
            else
            {
                return AzimuthRotation.ApplyLimits(quaternion, Min, Max, JointAxis);
            }
        }

        /// <summary>
        /// Captures the current local rotation as the reference pose and switches the limit to
        /// measure from it.
        /// </summary>
        [ExposedMethod]
        public void SetDefaultRotationCurrent()
        {
            DefaultRotation = entity.transform.localRotation;
            UseDefaultRotation = true;
        }

        public void ApplyLimitToTransfrom()
        {
            entity.transform.localRotation = ApplyLimitLocal(entity.transform.localRotation);
        }

        public void HandleSecondPass(float time)
        {
            ApplyLimitToTransfrom();
        }

        public void Reset() => throw new System.NotSupportedException();
    }
}
