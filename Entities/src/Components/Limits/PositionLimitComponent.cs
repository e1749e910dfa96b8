/*
 * Clamps a position vector to the bounds stored in the component's PositionLimitDataContainer. The
 * constructor creates that container and hands it this component, so each instance owns exactly
 * one. PositionLimit checks the master switch first, then clamps each axis whose own switch is on,
 * and leaves every other axis as given.
 */
using EntityMathematics;
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Entities.Components.Reference;
using Entities.Components.DataContainers;

namespace Entities.Components.Limits
{
    public class PositionLimitComponent : EntityComponent
    {
        #region -- Properties --

        [Key("positionLimitDataContainer")] 
        [ExposedProperty("Limit Info")]
        private PositionLimitDataContainer positionLimitDataContainer;

        [IgnoreMember]
        public override string FriendlyName => "Position Limit";

        [IgnoreMember]
        public PositionLimitDataContainer PositionLimitDataContainer => positionLimitDataContainer;
        #endregion

        #region -- Methods --
        
        /// <summary>
        /// The container is created here and not by field initialization, so that it can receive
        /// this as its owner.
        /// </summary>
        public PositionLimitComponent()
        {
            positionLimitDataContainer = new PositionLimitDataContainer(this);
        }

        /// <summary>
        /// Returns a copy and leaves the argument alone. Example: with only X enabled, min (-1, 0,
        /// 0) and max (2, 0, 0), the input (5, 5, 5) becomes (2, 5, 5).
        /// </summary>
        public Vector3 PositionLimit(Vector3 value)
        {
            Vector3 newVector = value;
            // The null check covers a container that deserialization left empty. In that case the
            // value passes through unchanged.
            if (positionLimitDataContainer != null && positionLimitDataContainer.isPositionLimitEnabled)
            {
                if (positionLimitDataContainer.isXPositionLimitEnabled)
                {
                    newVector.X = Mathf.Clamp(
                        value.X,
                        positionLimitDataContainer.minPosition.X,
                        positionLimitDataContainer.maxPosition.X);
                }

                if (positionLimitDataContainer.isYPositionLimitEnabled)
                {
                    newVector.Y = Mathf.Clamp(
                        value.Y,
                        positionLimitDataContainer.minPosition.Y,
                        positionLimitDataContainer.maxPosition.Y);
                }

                if (positionLimitDataContainer.isZPositionLimitEnabled)
                {
                    newVector.Z = Mathf.Clamp(
                        value.Z,
                        positionLimitDataContainer.minPosition.Z,
                        positionLimitDataContainer.maxPosition.Z);
                }
            }

            return newVector;
        }

        #endregion
    }
}
