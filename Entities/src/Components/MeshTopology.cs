namespace Entities.Components
{
    /// <summary>
    /// How the indices of a submesh are joined into primitives.
    /// </summary>
    public enum MeshTopology
    {
        Triangles,
        Quads,
        Lines,
        LineStrip,
        Points
    }
}
