/*
 * Holds a material's editable settings and serializes them with MessagePack under string keys: a
 * name, four colors, a reflection array, transparency, shininess, specular and reflection factors,
 * shading flags and textures keyed by texture type. Texture lookups either return a path or an
 * empty string, or throw, depending on the method. A texture type can also be mapped to the shader
 * property name it binds to.
 */
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Texture;
using MessagePack;
using System.Collections.Generic;
using Serilog;

namespace Entities.Components.Material
{
    [MessagePackObject(false)]
    public class MaterialComponent : EntityComponent, IMaterialComponent, IDeserializerHandler
    {
        [IgnoreMember]
        private readonly ILogger _logger;

        [IgnoreMember]
        public override string FriendlyName => "Material";

        /// <summary>
        /// ExposedProperty gives the label shown for the value. The Key string is the MessagePack
        /// map key, so changing it changes the stored format.
        /// </summary>
        [ExposedProperty(name: "Name")]
        [Key("name")]
        public string name { get; set; }

        [ExposedProperty(name: "Ambient")]
        [Key("ambientColor")]
        public Color ambientColor { get; set; }

        [ExposedProperty(name: "Diffuse")]
        [Key("diffuseColor")]
        public Color diffuseColor { get; set; }

        [ExposedProperty(name: "Specular")]
        [Key("specularColor")]
        public Color specularColor { get; set; }

        [ExposedProperty(name: "Emissive")]
        [Key("emissiveColor")]
        public Color emissiveColor { get; set; }

        [ExposedProperty(name: "Reflection")]
        [Key("reflection")]
        public float[] reflection { get; set; }

        /// <summary>
        /// The range is declared as 0 to 1 for editing, but the setter itself does not clamp.
        /// </summary>
        [ExposedPropertyFloat("Transparency", true, 0f, 1f, false, false)]
        [Key("transparencyFactor")]
        public float transparencyFactor { get; set; }

        [ExposedProperty(name: "Shininess")]
        [Key("shininess")]
        public float shininess { get; set; }

        [ExposedPropertyFloat("Specular Factor", true, 0f, 1f, false, false)]
        [Key("specularFactor")]
        public float specularFactor { get; set; }

        [ExposedPropertyFloat("Reflection Factor", true, 0f, 1f, false, false)]
        [Key("reflectionFactor")]
        public float reflectionFactor { get; set; }

        [ExposedProperty(name: "Is Lambert")]
        [Key("isLambert")]
        public bool isLambert { get; set; }

        [ExposedProperty(name: "Is Phong")]
        [Key("isPhong")]
        public bool isPhong { get; set; }

        /// <summary>
        /// This is serialized but not exposed, and starts as true.
        /// </summary>
        [Key("hasChangeableColors")]
        public bool hasChangeableColors { get; set; } = true;

        /// <summary>
        /// This is stored under the key textureObjects rather than the property name. It holds at
        /// most one texture per type.
        /// </summary>
        [Key("textureObjects")]
        public Dictionary<TextureType, Texture> textures { get; set; }

        public MaterialComponent()
        {
            // Textures start as an empty dictionary, so lookups work on a component that was never
            // deserialized.
            textures = new Dictionary<TextureType, Texture>();
            _logger = Abstractions.Helper.Logger.GetLogger<MaterialComponent>();
        }

        public string TextureTypeToTexturePath(TextureType type)
        {
            // Gives an empty string when textures has been set to null or has no entry for the
            // type.
            if (textures == null) return "";
            if (textures.ContainsKey(type)) return textures[type].pathToFile;
            return "";
        }

        /// <summary>
        /// Unlike TextureTypeToTexturePath, a type with no entry throws KeyNotFoundException from
        /// the dictionary indexer.
        /// </summary>
        public Texture GetTextureOfType(TextureType type) => textures[type];

        /// <summary>
        /// Four texture types map to shader property names. Any other type logs a warning and gives
        /// an empty string, which callers should read as no binding.
        /// </summary>
        public string TextureTypeToUrpRenderProperty(TextureType type)
        {
            switch (type)
            {
                case TextureType.DIFFUSE: return "_BaseMap";
                case TextureType.EMISSIVE: return "_EmissionMap";
                case TextureType.NORM: return "_BumpMap";
                case TextureType.SPECULAR: return "_SpecGlossMap";
                default:
                    _logger.Warning($"Texture of type: {type.ToString()} is not supported");
                    return "";
            }
        }

        /// <summary>
        /// Sets both flags exactly as given; nothing here keeps them exclusive.
        /// </summary>
        public void SetShadingModel(bool lambert, bool phong)
        {
            isLambert = lambert;
            isPhong = phong;
        }

        public void OnDeserialize()
        {
            if (entity == null)
            {
                return;
            }
        }
    }
}
