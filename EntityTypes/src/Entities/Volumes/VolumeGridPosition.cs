/*
 * Immutable integer cell coordinates that Volume uses between world positions and flat array
 * indices.
 */
namespace Entities.Volumes
{
    public readonly struct VolumeGridPosition
    {
        public int X { get; }

        public int Y { get; }

        public int Z { get; }

        public VolumeGridPosition(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
