using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.Animation.IK
{
    /// <summary>
    /// Turns a local rotation into a pure twist about Axis, clamped to the Min to Max degree range.
    /// </summary>
    public class HingeLimitComponent : EntityComponent, IRotationLimit
    {
        [IgnoreMember]
        public override string FriendlyName => "Hinge Limit";

        [Key("axis")][ExposedProperty("Axis")] public Vector3 Axis = Vector3.UnitX;
        [Key("axis2")] [ExposedProperty("Secondary Axis")] public Vector3 SecondAxis = Vector3.UnitY;

        [Key("minangle")] [ExposedProperty("Minimum angle")] public float Min = -180f;
        [Key("maxangle")][ExposedProperty("Maximum angle")] public float Max = 180f;

        public Quaternion ApplyLimitLocal(Quaternion quaternion)
        {
            // Builds the swing that carries the rotated Axis back onto Axis and applies it after
            // the input. The resulting delta keeps only the twist about Axis and drops all swing.
            var delta = Vector3Extensions.FromToRotation(NumericsExtension.MultiplyWithVector(quaternion, Axis), Axis) * quaternion;
            // Measures the twist as the signed angle between SecondAxis after delta and SecondAxis
            // itself, around Axis, in degrees.
            var angle = NumericsExtension.SignedAngle(NumericsExtension.MultiplyWithVector(delta, SecondAxis), SecondAxis, Axis);
            // For example, with Min -30, Max 30 and an angle of 50, roll is 30 and rollDelta is
            // 20, so delta is turned 20 degrees about Axis. The factor converts degrees to
            // radians.
            var roll = Mathf.Clamp(angle, Min, Max);
            var rollDelta = angle - roll;

            if (System.Math.Abs(rollDelta) > 0f)
            {
                return Quaternion.CreateFromAxisAngle(Axis, rollDelta * (float)(System.Math.PI / 180.0)) * delta;
            }
            else return delta;
        }

        public void ApplyLimitToTransfrom()
        {
            entity.transform.localRotation = ApplyLimitLocal(entity.transform.localRotation);
        }

        public void Reset() => throw new System.NotSupportedException();
    }
}
