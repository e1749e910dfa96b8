using EntityTypes.Color;

namespace Entities.Components.Material
{
    /// <summary>
    /// The surface colours and shading of a material on an entity.
    /// </summary>
    public interface IMaterialComponent
    {
        string name { get; set; }
        Color ambientColor { get; set; }
        Color diffuseColor { get; set; }
        Color specularColor { get; set; }
        Color emissiveColor { get; set; }
        float shininess { get; set; }
        float specularFactor { get; set; }
    }
}
