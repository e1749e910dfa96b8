/*
 * Regular 3D grid of float values centered on the origin: a box of the given size is split into _x
 * by _y by _z cells stored flat in one array. The Size setter derives the half-extents, the cell
 * size and the center of the first cell. Those values map world positions to the nearest cell and
 * map a flat index back to a cell center. Index-based accessors check array bounds and either
 * ignore out-of-range access or flag it; per-axis coordinates are not checked on their own.
 */
using System.Numerics;
using EntityMathematics;
using MessagePack;

namespace Entities.Volumes
{
    [MessagePackObject]
    public class Volume
    {
        /// <summary>
        /// Cell counts along each axis; together they fix the array length and the flat index
        /// layout.
        /// </summary>
        [Key("_x")]
        private readonly int _x;

        [Key("_y")]
        private readonly int _y;

        [Key("_z")]
        private readonly int _z;

        [Key("values")]
        private readonly float[] _values;

        /// <summary>
        /// Derived values, recomputed only by the Size setter and not serialized.
        /// </summary>
        [IgnoreMember]
        private Vector3 _size;

        [IgnoreMember]
        private Vector3 _cellSize;

        [IgnoreMember]
        private Vector3 _extends;

        [IgnoreMember]
        private Vector3 _cellZero;

        /// <summary>
        /// Setting Size recomputes the derived fields, which divide by the cell counts, so the
        /// counts must be set first. Example: size 4 with 2 cells per axis gives extents 2, cell
        /// size 2 and a first cell center of -1.
        /// </summary>
        [Key("size")]
        public Vector3 Size
        {
            get => _size;
            private set
            {
                _size = value;
                _extends = _size / 2.0f;

                _cellSize = new Vector3(_size.X / _x, _size.Y / _y, _size.Z / _z);
                _cellZero = -_extends + _cellSize * 0.5f;
            }
        }

        public Volume(Vector3 size, int x, int y, int z)
        {
            _x = x;
            _y = y;
            _z = z;

            // The counts are assigned and the array allocated before Size, because the setter
            // needs the counts.
            _values = new float[_x * _y * _z];

            Size = size;
        }

        /// <summary>
        /// Cube with the same cell count on every axis.
        /// </summary>
        public Volume(float size, int density) : this(new Vector3(size), density, density, density)
        {
        }
        
        /// <summary>
        /// True when each coordinate is within half the size of the origin, boundary included.
        /// </summary>
        public bool Contains(Vector3 position)
        {
            if (Mathf.Abs(position.X) > _extends.X) return false;
            if (Mathf.Abs(position.Y) > _extends.Y) return false;
            if (Mathf.Abs(position.Z) > _extends.Z) return false;

            return true;
        }

        public int GetLength()
            => _values.Length;

        /// <summary>
        /// Cell count for axis 0, 1 or 2; any other axis gives 0.
        /// </summary>
        public int GetLength(int dim)
        {
            return dim switch
            {
                0 => _x,
                1 => _y,
                2 => _z,
                _ => 0
            };
        }

        /// <summary>
        /// Rounds to the nearest cell without clamping, so positions outside the box give
        /// coordinates past the grid.
        /// </summary>
        public int GetNearestIndex(Vector3 position)
            => CalculateIndex(GetGridPosition(position));

        /// <summary>
        /// Cell center for a flat index; an index outside the array gives Vector3.Zero.
        /// </summary>
        public Vector3 GetPosition(int index)
            => index < 0 || index >= _values.Length ? Vector3.Zero : GetPosition(CalculateGridPosition(index));

        public Vector3 GetCellSize()
            => _cellSize;

        public void ClearAllValues()
        {
            for (var i = 0; i < _values.Length; i++)
            {
                _values[i] = 0.0f;
            }
        }

        /// <summary>
        /// Indices outside the array are silently ignored here and in AddValue.
        /// </summary>
        public void SetValue(int index, float value)
        {
            if (index >= 0 && index < _values.Length)
            {
                _values[index] = value;
            }
        }

        public void AddValue(int index, float value)
        {
            if (index >= 0 && index < _values.Length)
            {
                _values[index] += value;
            }
        }

        /// <summary>
        /// Coordinates are not checked per axis, only the flat index, so x = 4 in a 4-wide grid
        /// lands on cell (0, y + 1, z).
        /// </summary>
        public void SetValue(int x, int y, int z, float value)
        {
            SetValue(CalculateIndex(x, y, z), value);
        }

        public void SetValue(Vector3 position, float value)
        {
            SetValue(GetNearestIndex(position), value);
        }

        /// <summary>
        /// Out-of-range indices read as NaN rather than throwing.
        /// </summary>
        public float GetValue(int index)
            => index < 0 || index >= _values.Length ? float.NaN : _values[index];

        public float GetValue(int x, int y, int z)
        {
            var index = CalculateIndex(x, y, z);
            return index >= 0 && index < _values.Length ? _values[index] : float.NaN;
        }

        /// <summary>
        /// Shifts the position so the box starts at zero, divides by the cell size and subtracts
        /// half a cell before rounding. With size 4 and 2 cells per axis, x = 0.3 gives 2.3 / 2 -
        /// 0.5 = 0.65, which rounds to cell 1; x = -0.3 gives 0.35, which rounds to cell 0.
        /// </summary>
        private VolumeGridPosition GetGridPosition(Vector3 position)
        {
            return new VolumeGridPosition(
                Mathf.RoundToInt((_extends.X + position.X) / _cellSize.X - 0.5f),
                Mathf.RoundToInt((_extends.Y + position.Y) / _cellSize.Y - 0.5f),
                Mathf.RoundToInt((_extends.Z + position.Z) / _cellSize.Z - 0.5f));
        }

        /// <summary>
        /// x varies fastest, then y, then z: in a 4 by 3 by 2 grid, cell (1, 2, 1) is 1 + 4 * (2 +
        /// 3 * 1) = 21.
        /// </summary>
        private int CalculateIndex(int x, int y, int z)
            => x + _x * (y + _y * z);

        private int CalculateIndex(VolumeGridPosition gridPos)
            => CalculateIndex(gridPos.X, gridPos.Y, gridPos.Z);

        /// <summary>
        /// Inverse of CalculateIndex: 21 in a 4 by 3 by 2 grid gives x = 21 % 4 = 1, then 5 % 3 = 2
        /// for y and 5 / 3 % 2 = 1 for z.
        /// </summary>
        private VolumeGridPosition CalculateGridPosition(int index)
        {
            var x = index % _x;
            index /= _x;

            var y = index % _y;

            var z = (index / _y) % _z;

            return new VolumeGridPosition(x, y, z);
        }

        /// <summary>
        /// Cell center: the first cell's center plus whole cell steps along each axis.
        /// </summary>
        private Vector3 GetPosition(int x, int y, int z)
            => new Vector3(x * _cellSize.X + _cellZero.X, y * _cellSize.Y + _cellZero.Y, z * _cellSize.Z + _cellZero.Z);

        private Vector3 GetPosition(VolumeGridPosition gridPos)
            => GetPosition(gridPos.X, gridPos.Y, gridPos.Z);
    }
}
