/*
 * Holds a scale-limit data container and clamps a given scale vector against it. The constructor
 * creates the container with a back reference to this component. ScaleLimit reads the container's
 * master flag, per-axis flags and min and max values, and returns a copy with only the enabled
 * axes clamped.
 */
using System.Numerics;
using EntityMathematics;
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Entities.Extensions;
using Entities.Components.DataContainers;

namespace Entities.Components.Limits
{
    /// <summary>
    /// Clamps a scale per axis, with the same master-and-axis flag rules as the position limit.
    /// </summary>
    public class ScaleLimitComponent : EntityComponent
    {
        #region -- Properties --

        /// <summary>
        /// This private field holds the limit settings; the public property below only reads it.
        /// </summary>
        [Key("scaleLimitDataContainer")] 
        [ExposedProperty("Limit Info")]
        private ScaleLimitDataContainer scaleLimitDataContainer;

        [IgnoreMember]
        public override string FriendlyName => "Scale Limit";

        [IgnoreMember]
        public ScaleLimitDataContainer ScaleLimitDataContainer => scaleLimitDataContainer;
        #endregion

        #region -- Methods --

        public ScaleLimitComponent()
        {
            scaleLimitDataContainer = new ScaleLimitDataContainer(this);
        }

        /// <summary>
        /// The container is not null-checked here. A deserialized component must have it populated.
        /// </summary>
        public Vector3 ScaleLimit(Vector3 value)
        {
            // Starting from a copy of the input means an axis whose flag is off keeps its given
            // value.
            Vector3 newVector = value;
            // With the master flag off, the input returns unchanged even when axis flags are on.
            if (scaleLimitDataContainer.isScaleLimitEnabled)
            {
                if (scaleLimitDataContainer.isXScaleLimitEnabled)
                {
                    // Example: X = 5 with min 1 and max 3 gives 3, while X = 2 stays 2.
                    newVector.X = Mathf.Clamp(
                    value.X,
                    scaleLimitDataContainer.minScale.X,
                    scaleLimitDataContainer.maxScale.X);
                }
                if (scaleLimitDataContainer.isYScaleLimitEnabled)
                {
                    newVector.Y = Mathf.Clamp(
                    value.Y,
                    scaleLimitDataContainer.minScale.Y,
                    scaleLimitDataContainer.maxScale.Y);
                }
                if (scaleLimitDataContainer.isZScaleLimitEnabled)
                {
                    newVector.Z = Mathf.Clamp(
                    value.Z,
                    scaleLimitDataContainer.minScale.Z,
                    scaleLimitDataContainer.maxScale.Z);
                }
            }
            return newVector;
        }
        #endregion
    }
}
