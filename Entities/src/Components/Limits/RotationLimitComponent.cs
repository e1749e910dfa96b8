/*
 * Limits a rotation quaternion per axis by turning each axis component into an angle in degrees,
 * clamping it to the container's bounds, and turning it back into a quaternion. The clamped angles
 * are stored in the RotationLimitDataContainer, and later calls depend on them: when the new angle
 * is close to the negation of the stored one, the stored angle is kept instead. Each axis is
 * treated on its own, and the three are recombined only by the final normalize. The result is
 * normalized even when limiting is switched off.
 */
using System.Numerics;
using System;
using EntityMathematics;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Components.Reference;
using Entities.Extensions;
using MessagePack;
using Entities.Components.DataContainers;

namespace Entities.Components.Limits
{
    public class RotationLimitComponent : EntityComponent
    {
        #region -- Properties --

        [Key("rotationLimitDataContainer")] 
        [ExposedProperty("Limit Info")]
        private RotationLimitDataContainer rotationLimitDataContainer;

        [IgnoreMember]
        public override string FriendlyName => "Rotation Limit";

        [IgnoreMember]
        public RotationLimitDataContainer RotationLimitDataContainer => rotationLimitDataContainer;
        #endregion

        #region -- Methods --

        public RotationLimitComponent()
        {
            rotationLimitDataContainer = new RotationLimitDataContainer(this);
        }

        /// <summary>
        /// Divides X, Y and Z by W so that each becomes tan(angle/2) for its axis. W becomes 1, and
        /// the result is normalized at the end. A half turn has W = 0; W is then taken as a tiny
        /// value, so the axes it turns about get almost 180 degrees and the others 0.
        /// </summary>
        public Quaternion RotationLimit(Quaternion value)
        {
            Quaternion result = value;
            // When limiting is off, the input goes straight to Normalize.
            if (rotationLimitDataContainer.isRotationLimitEnabled)
            {
                if (result.W == 0f) result.W = 1e-6f;
                // With a negative W the division also flips the sign of X, Y and Z. This picks the
                // equivalent quaternion with positive W, so atan yields angles between -180 and
                // 180 degrees.
                result.X /= result.W;
                result.Y /= result.W;
                result.Z /= result.W;
                result.W = 1f;

                if (rotationLimitDataContainer.isXRotationLimitEnabled)
                {
                    // Example: X = tan(15°) ≈ 0.268 after division gives num = 2 * 15 = 30
                    // degrees.
                    float num = (float)(2f * Mathf.Rad2Deg * Math.Atan(result.X));
                    // The previous angle is held when three things are true: the sum of the last
                    // and new angles is nonzero but under 20 in size, the last angle is above 21
                    // in size, and min + max is not zero. Example: last = 170 and num = -165 give
                    // a sum of 5, so X is rebuilt from 170 and the stored value stays.
                    if (Math.Abs(rotationLimitDataContainer.lastRotationX + num) > 0f && Math.Abs(rotationLimitDataContainer.lastRotationX + num) < 20f && Math.Abs(rotationLimitDataContainer.lastRotationX) > 21f && !(Math.Abs(RotationLimitDataContainer.minRotation.X + RotationLimitDataContainer.maxRotation.X) == 0f))
                    {
                        result.X = (float)Math.Tan(0.5f * (rotationLimitDataContainer.lastRotationX * Mathf.Deg2Rad));
                    }
                    else
                    {
                        // X clamps the raw angle. For example, num 50 with bounds -30 and 40 gives
                        // 40, which tan(0.5 * 40°) turns back into a component.
                        float clampedValue = Mathf.Clamp(num, rotationLimitDataContainer.minRotation.X, rotationLimitDataContainer.maxRotation.X);
                        rotationLimitDataContainer.lastRotationX = clampedValue;
                        result.X = (float)Math.Tan(0.5f * (clampedValue * Mathf.Deg2Rad));
                        rotationLimitDataContainer.lastRotationX = clampedValue;
                    }
                }

                if (rotationLimitDataContainer.isYRotationLimitEnabled)
                {
                    float num = (float)(2f * Mathf.Rad2Deg * Math.Atan(result.Y));
                    if (Math.Abs(rotationLimitDataContainer.lastRotationY + num) > 0f && Math.Abs(rotationLimitDataContainer.lastRotationY + num) < 20f && Math.Abs(rotationLimitDataContainer.lastRotationY) > 21f && !(Math.Abs(RotationLimitDataContainer.minRotation.Y + RotationLimitDataContainer.maxRotation.Y) == 0f))
                    {
                        result.Y = (float)Math.Tan(0.5f * (rotationLimitDataContainer.lastRotationY * Mathf.Deg2Rad));
                    }
                    else
                    {
                        // Adding 180 to the value and both bounds cancels after subtracting 180.
                        // The result equals clamping num to min and max up to float rounding.
                        // Example: num 100 and max 90 give 280 clamped to 270, minus 180, which is
                        // 90.
                        float clampedValue = Mathf.Clamp(num + 180f, rotationLimitDataContainer.minRotation.Y + 180f, rotationLimitDataContainer.maxRotation.Y + 180f) - 180f;
                        result.Y = (float)Math.Tan(0.5f * (clampedValue * Mathf.Deg2Rad));
                        rotationLimitDataContainer.lastRotationY = clampedValue;
                    }
                }

                if (rotationLimitDataContainer.isZRotationLimitEnabled)
                {
                    // Same steps as the Y axis, using the Z component and the Z bounds.
                    float num = (float)(2f * Mathf.Rad2Deg * Math.Atan(result.Z));
                    if (Math.Abs(rotationLimitDataContainer.lastRotationZ + num) > 0f && Math.Abs(rotationLimitDataContainer.lastRotationZ + num) < 20f && Math.Abs(rotationLimitDataContainer.lastRotationZ) > 21f && !(Math.Abs(RotationLimitDataContainer.minRotation.Z + RotationLimitDataContainer.maxRotation.Z) == 0f))
                    {
                        result.Z = (float)Math.Tan(0.5f * (rotationLimitDataContainer.lastRotationZ * Mathf.Deg2Rad));
                    }
                    else
                    {
                        float clampedValue = Mathf.Clamp(num + 180f, rotationLimitDataContainer.minRotation.Z + 180f, rotationLimitDataContainer.maxRotation.Z + 180f) - 180f;
                        result.Z = (float)Math.Tan(0.5f * (clampedValue * Mathf.Deg2Rad));
                        rotationLimitDataContainer.lastRotationZ = clampedValue;
                    }
                }
            }
            // W is 1 at this point, so normalizing rescales the vector to unit length. Example:
            // (tan 15°, 0, 0, 1) becomes (sin 15°, 0, 0, cos 15°), which is 30 degrees about X.
            return Quaternion.Normalize(result);
        }

        #endregion
    }
}
