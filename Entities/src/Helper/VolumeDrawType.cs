namespace Entities.Helper
{
    /// <summary>
    /// How VolumeHelper draws the cells of a volume.
    /// </summary>
    public enum VolumeDrawType
    {
        SPHERES,
        CUBES,
        GRID
    }
}
