// Replacement for the SharpGLTF.Toolkit MaterialBuilder GLTFExporter uses (the Toolkit package is
// not served): a named material, written as a default metallic-roughness material.
namespace SharpGLTF.Materials
{
    public class MaterialBuilder
    {
        public MaterialBuilder(string name = null)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
