/*
 * Holds the settings of a light (color, intensity, indirect multiplier and type), each serialized
 * under a string key and exposed for editing under a label.
 */
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Color = EntityTypes.Color.Color;

namespace Entities.Components
{
    public class LightComponent : EntityComponent
    {
        [IgnoreMember] public override string FriendlyName => "Light";

        [Key("color")]
        [ExposedProperty("Color", false, false)]
        public Color color = new Color() { r = 1, g = 1, b = 1 };

        [Key("intensity")]
        [ExposedProperty("Intensity", false, false)]
        public float intensity = 1.0f;

        [Key("indirectMultiplier")]
        [ExposedProperty("Indirect Multiplier", false, false)]
        public float indirectMultiplier = 0;

        [Key("type")]
        [ExposedProperty("Type", false, false)]
        public LightType type;
    }
}
