/*
 * Marks a single weighted center-of-mass point. Its position is the inherited world position, and
 * Weight, which defaults to 1, is the factor a body center of mass multiplies that position by.
 */
using EntityTypes.ExposedDetails.Attributes;
using Entities.Pipeline.Passes;
using MessagePack;
using System.Numerics;
using Entities.Helper;
using Entities.Physics;
using EntityTypes.Color;

namespace Entities.Components.Physics
{
    public class CenterOfMassComponent : PositionOffsetComponent, ICenterOfMassSource
    {
        [ExposedProperty("Weight")]
        [Key("Weight")]
        public float Weight = 1f;

        [IgnoreMember] public override string FriendlyName => "Center of Mass";

        public Vector3 GetCenterOfMass()
        {
            return GetWorldPosition();
        }
    }
}
