/*
 * Builds a free-form deformation lattice: a regular grid of control points centred on the origin
 * that can be moved and then used to warp arbitrary positions. The constructor lays the points out
 * at rest positions, callers move them with SetValue or AddValue, and Deform maps a point through
 * trilinear interpolation of the eight surrounding control points. Cells beyond the grid are
 * handled by linear extrapolation in GetVirtualValue. InverseDeform searches for the input that
 * Deform sends to a given output, and the Draw methods render the lattice as line gizmos.
 */
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Color;
using Entities.Persistence;
using System.Diagnostics;

namespace EntityTypes.Deformation
{

    public struct FreeFormDeformationBox
    {
        public Vector3 Dimensions
        {
            readonly get => _dimensions;
            private set => _dimensions = value;
        }

        private Vector3[] values
        {
            readonly get => _values;
            set => _values = value;
        }

        /// <summary>
        /// A default-constructed struct has all counts zero, so this is false until the constructor
        /// has run.
        /// </summary>
        public bool IsInitialized
        {
            get => _x > 0 && _y > 0 && _z > 0;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Vector3 _dimensions;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Vector3[] _values;

        /// <summary>
        /// Control point counts along each axis; with n points an axis has n - 1 cells.
        /// </summary>
        private int _x;
        private int _y;
        private int _z;
        /// <summary>
        /// Spacing between neighbouring rest positions, Dimensions divided by count minus one per
        /// axis.
        /// </summary>
        private Vector3 _grid_size;
        /// <summary>
        /// Half of Dimensions; subtracting it places grid index 0 at -extends and the last index at
        /// +extends.
        /// </summary>
        private Vector3 _extends;

        public FreeFormDeformationBox(Vector3 size, int x, int y, int z)
        {
            Dimensions = size;
            _extends = size/2;
            _x = x;
            _y = y;
            _z = z;
            // Example: size 2 with x = 3 gives spacing 1, so rest X coordinates are -1, 0 and 1.
            _grid_size = new Vector3(Dimensions.X/(_x - 1), Dimensions.Y/(_y - 1), Dimensions.Z/(_z - 1));
            values =  new Vector3[_x * _y * _z];
            fill();
        }

        /// <summary>
        /// X varies fastest, then y, then z. Example: with _x = 3 and _y = 3, (1, 2, 0) gives 1 + 3
        /// * 2 = 7.
        /// </summary>
        private int calculateIndex(int x, int y, int z) => x + _x * (y + _y * z);

        /// <summary>
        /// Out-of-range indices are ignored silently rather than throwing.
        /// </summary>
        private void SetValue(int index, Vector3 value)
        {
            if (index >= 0 && index < values.Length)
            {
                values[index] = value;
            }
        }

        public void SetValue(int x, int y, int z, Vector3 value)
        {
            SetValue(calculateIndex(x, y, z), value);
        }

        public Vector3 GetValue(int x, int y, int z)
        {
            var index = calculateIndex(x, y, z);
            // An index at or past the end yields Vector3.Zero instead of throwing.
            if (index < values.Length) 
            {
                return values[index];
            }
            return Vector3.Zero;
        }

        /// <summary>
        /// Extends the grid past its borders by linear extrapolation, so coordinates outside
        /// 0..count-1 still get a value.
        /// </summary>
        public Vector3 GetVirtualValue(int x, int y, int z)
        {
            var tx = Mathf.Clamp(x, 0, _x - 1);
            var ty = Mathf.Clamp(y, 0, _y - 1);
            var tz = Mathf.Clamp(z, 0, _z - 1);
            // Overshoot past the border on each axis; it is zero when the coordinate lies inside
            // the grid.
            var dx = x - tx;
            var dy = y - ty;
            var dz = z - tz;
            var f = GetValue(tx, ty, tz);
            if (dx == 0 && dy == 0 && dz == 0)
            {
                return f;
            }
            
            // The reference point steps one index back toward the interior on each axis that
            // overshot, and stays put on the others.
            var dtx = dx == 0 ? tx: (dx > 0 ? tx-1 : tx+1);
            var dty = dy == 0 ? ty: (dy > 0 ? ty-1 : ty+1);
            var dtz = dz == 0 ? tz: (dz > 0 ? tz-1 : tz+1);
            var fc = GetValue(dtx, dty, dtz);
            // Each component of this difference is scaled by its own axis' overshoot. Example: _x
            // = 3, x = 4 gives tx = 2, dx = 2, dtx = 1, so the result is f.X + 2 * (f.X - fc.X).
            var d = f - fc;
            return new Vector3(
            f.X + d.X * Mathf.Abs((float)dx),
            f.Y + d.Y * Mathf.Abs((float)dy),
            f.Z + d.Z * Mathf.Abs((float)dz));
        }

        /// <summary>
        /// Takes a flat index as produced by calculateIndex; out-of-range indices are ignored.
        /// </summary>
        public void AddValue(int index, Vector3 value)
        {
            if (index >= 0 && index < values.Length)
                values[index] += value;
        }

        /// <summary>
        /// Resets every control point to its undeformed rest position, discarding any edits.
        /// </summary>
        public void fill()
        {
            for(var z = 0; z < _z; z++)
            {
                for (var y = 0; y < _y; y++)
                {
                    for (var x = 0; x < _x; x++)
                    {
                        values[calculateIndex(x, y, z)] = GetPosition(x, y, z);
                    }
                }
            }
        }

        /// <summary>
        /// Rest position of a grid point from its indices. Because it is linear in the indices,
        /// extrapolated values of an undeformed grid stay on the same lattice.
        /// </summary>
        public Vector3 GetPosition(int x, int y, int z)
        {
            return new Vector3(
            x * _grid_size.X - _extends.X,
            y * _grid_size.Y - _extends.Y,
            z * _grid_size.Z - _extends.Z);
        }

        /// <summary>
        /// Corner order matches LerpCube: bit 0 of the array index adds one in x, bit 1 adds one in
        /// y and bit 2 adds one in z.
        /// </summary>
        private Vector3[] GetEightPoints(int x, int y, int z)
        {
            return new[] {
                GetVirtualValue(x, y, z),
                GetVirtualValue(x+1, y, z),
                GetVirtualValue(x, y+1, z),
                GetVirtualValue(x+1, y+1, z),
                GetVirtualValue(x, y, z+1),
                GetVirtualValue(x+1, y, z+1),
                GetVirtualValue(x, y+1, z+1),
                GetVirtualValue(x+1, y+1, z+1)
            };
        }

        /// <summary>
        /// When every control point sits at its rest position, the trilinear blend returns the
        /// input up to rounding. Points outside the box use extrapolated corners.
        /// </summary>
        public Vector3 Deform(Vector3 position)
        {
            var x = (position.X + _extends.X)/_grid_size.X;
            var y = (position.Y + _extends.Y)/_grid_size.Y;
            var z = (position.Z + _extends.Z)/_grid_size.Z;
            var tx = (int)Math.Floor(x);
            var ty = (int)Math.Floor(y);
            var tz = (int)Math.Floor(z);
            // C# % keeps the sign of the dividend, so negative coordinates give a negative
            // remainder. Adding 1 turns it into the fraction measured from the floored cell.
            // Example: x = -0.25 floors to -1, and -0.25 % 1 = -0.25 becomes 0.75.
            var dx = x % 1;
            var dy = y % 1;
            var dz = z % 1;
            if (dx < 0) dx = 1 + dx;
            if (dy < 0) dy = 1 + dy;
            if (dz < 0) dz = 1 + dz;
            var v = GetEightPoints(tx, ty, tz);
            return LerpCube(v, dx, dy, dz);
        }

        /// <summary>
        /// Averages Deform over the eight corners of a cube one cell wide centred on the position.
        /// With all weights at one half, LerpCube gives their plain mean, which smooths the result
        /// across cell boundaries.
        /// </summary>
        public Vector3 DeformExtended(Vector3 position)
        {
            var ex = _grid_size.X/2;
            var ey = _grid_size.Y/2;
            var ez = _grid_size.Z/2;
            var px = position.X + ex;
            var py = position.Y + ey;
            var pz = position.Z + ez;
            var nx = position.X - ex;
            var ny = position.Y - ey;
            var nz = position.Z - ez;
            var v = new[]
            {
                Deform(new Vector3(nx,ny,nz)),
                Deform(new Vector3(px,ny,nz)),
                Deform(new Vector3(nx,py,nz)),
                Deform(new Vector3(px,py,nz)),
                Deform(new Vector3(nx,ny,pz)),
                Deform(new Vector3(px,ny,pz)),
                Deform(new Vector3(nx,py,pz)),
                Deform(new Vector3(px,py,pz)),
            };
            return LerpCube(v, .5f, .5f, .5f);
        }

        /// <summary>
        /// On each axis, the search steps from the origin toward the sign of the target one cell at
        /// a time. It then bisects the bracket found for eight rounds.
        /// </summary>
        public Vector3 InverseDeform(Vector3 position)
        {
            var negative_x = position.X < 0;
            var negative_y = position.Y < 0;
            var negative_z = position.Z < 0;
            var d = _grid_size;
            d.X = negative_x ? -d.X : d.X;
            d.Y = negative_y ? -d.Y : d.Y;
            d.Z = negative_z ? -d.Z : d.Z;

            var c = d / 2;
            // min trails c by one cell, so after the march the pair brackets the target on each
            // axis.
            var min = -c;

            var cont = true;
            // This loop repeats while any axis has a deformed c that has not yet reached or passed
            // the target. Example: spacing 1, undeformed grid, target X 2.3 moves c through 0.5,
            // 1.5 and 2.5, ending with min 1.5.
            while (cont)
            {
                var trans = Deform(c);
                cont = false;
                if (negative_x && trans.X > position.X || !negative_x && trans.X < position.X)
                {
                    min.X += d.X;
                    c.X += d.X;
                    cont = true;
                }
                if (negative_y && trans.Y > position.Y || !negative_y && trans.Y < position.Y)
                {
                    min.Y += d.Y;
                    c.Y += d.Y;
                    cont = true;
                }
                if (negative_z && trans.Z > position.Z || !negative_z && trans.Z < position.Z)
                {
                    min.Z+= d.Z;
                    c.Z += d.Z;
                    cont = true;
                }
            }
            // The midpoint is symmetric in min and c, so computing it before the swap gives the
            // same value.
            var lc = (min + c) / 2;
            
            // swap if min is bigger than max
            if (min.X > c.X)
            {
                (c.X, min.X) = (min.X, c.X);
            }
            if (min.Y > c.Y)
            {
                (c.Y, min.Y) = (min.Y, c.Y);
            }
            if (min.Z > c.Z)
            {
                (c.Z, min.Z) = (min.Z, c.Z);
            }

            // The bisection treats each axis as if the deformed coordinate grows with its input.
            // Eight halvings shrink each bracket 256-fold, and an exact match leaves that axis
            // unchanged. It uses DeformExtended, while the march used Deform.
            for (var n = 0; n < 8; n++)
            {
                var v = DeformExtended(lc);
                if (position.X < v.X)
                {
                    c.X = lc.X;
                } else if (position.X > v.X)
                {
                    min.X = lc.X;
                }
                if (position.Y < v.Y)
                {
                    c.Y = lc.Y;
                } else if (position.Y > v.Y)
                {
                    min.Y = lc.Y;
                }
                if (position.Z < v.Z)
                {
                    c.Z = lc.Z;
                } else if (position.Z > v.Z)
                {
                    min.Z = lc.Z;
                }
                lc = (min + c) / 2;
            }

            return lc;
        }

        /// <summary>
        /// Interpolates along z between corner pairs first, then along y, then along x; weights are
        /// fractions from 0 to 1.
        /// </summary>
        private static Vector3 LerpCube(Vector3[] v, float x, float y, float z)
        {
            var e = Vector3.Lerp(v[0], v[4], z);
            var f = Vector3.Lerp(v[1], v[5], z);
            var g = Vector3.Lerp(v[2], v[6], z);
            var h = Vector3.Lerp(v[3], v[7], z);

            var j = Vector3.Lerp(e, g, y);
            var k = Vector3.Lerp(f, h, y);
            var l = Vector3.Lerp(j, k, x);
            return l;
        }

        /// <summary>
        /// Draws the current, possibly moved, control points. Each iteration draws the twelve edges
        /// of the cell whose upper corner is (x, y, z), and labels the lower corner with its flat
        /// index.
        /// </summary>
        public void Draw(Matrix4x4 matrix, EntityTypes.Color.Color color)
        {
            for (var z = 1; z < _z; z++)
            {
                for (var y = 1; y < _y; y++)
                {
                    for (var x = 1; x < _x; x++)
                    {
                        var s = matrix.MultiplyPoint3x4(GetValue(x,y,z));
                        var px = matrix.MultiplyPoint3x4(GetValue(x-1,y,z));
                        var py = matrix.MultiplyPoint3x4(GetValue(x,y-1,z));
                        var ppx = matrix.MultiplyPoint3x4(GetValue(x-1,y-1,z));
                        var pz = matrix.MultiplyPoint3x4(GetValue(x,y,z-1));
                        var px_pz = matrix.MultiplyPoint3x4(GetValue(x-1,y,z-1));
                        var py_pz = matrix.MultiplyPoint3x4(GetValue(x,y-1,z-1));
                        var ppx_py_pz = matrix.MultiplyPoint3x4(GetValue(x-1,y-1,z-1));

                        EntitiesGizmo.DrawLine("12", s, px, color);
                        EntitiesGizmo.DrawLine("23", py, ppx, color);
                        EntitiesGizmo.DrawLine("56", pz, px_pz, color);
                        EntitiesGizmo.DrawLine("78", py_pz, ppx_py_pz, color);

                        EntitiesGizmo.DrawLine("13", s, py, color);
                        EntitiesGizmo.DrawLine("24", px, ppx, color);
                        EntitiesGizmo.DrawLine("57", pz, py_pz, color);
                        EntitiesGizmo.DrawLine("68", px_pz, ppx_py_pz, color);

                        EntitiesGizmo.DrawLine("15", s, pz, color);
                        EntitiesGizmo.DrawLine("26", px, px_pz, color);
                        EntitiesGizmo.DrawLine("37", py, py_pz, color);
                        EntitiesGizmo.DrawLine("48", ppx, ppx_py_pz, color);

                        var txt = calculateIndex(x-1, y-1, z-1);
                        EntitiesGizmo.DrawText(txt.ToString(), ppx_py_pz, txt.ToString(), 1, 0);

                    }
                }
            }
        }

        /// <summary>
        /// Like Draw but spans extend extra cells on every side using extrapolated values. Example:
        /// _x = 3 and extend 1 runs x from 0 to 3.
        /// </summary>
        public void DrawExtended(Matrix4x4 matrix, EntityTypes.Color.Color color, int extend = 1)
        {
            for (var z = 1 - extend; z < _z + extend; z++)
            {
                for (var y = 1 - extend; y < _y + extend; y++)
                {
                    for (var x = 1 - extend; x < _x + extend; x++)
                    {
                        // Cells whose upper corner lies inside the real grid use the given colour;
                        // extrapolated cells are grey.
                        var c = x >= 1 && y >= 1 && z >= 1 && x <= _x - 1 && y <= _y - 1 && z <= _z - 1 ? color : EntityTypes.Color.Color.grey;
                        var s = matrix.MultiplyPoint3x4(GetVirtualValue(x, y, z));
                        var px = matrix.MultiplyPoint3x4(GetVirtualValue(x-1, y, z));
                        var py = matrix.MultiplyPoint3x4(GetVirtualValue(x, y-1, z));
                        var ppx = matrix.MultiplyPoint3x4(GetVirtualValue(x-1, y-1, z));
                        var pz = matrix.MultiplyPoint3x4(GetVirtualValue(x, y, z-1));
                        var px_pz = matrix.MultiplyPoint3x4(GetVirtualValue(x-1, y, z-1));
                        var py_pz = matrix.MultiplyPoint3x4(GetVirtualValue(x, y-1, z-1));
                        var ppx_py_pz = matrix.MultiplyPoint3x4(GetVirtualValue(x-1, y-1, z-1));

                        EntitiesGizmo.DrawLine("12", s, px, c);
                        EntitiesGizmo.DrawLine("23", py, ppx, c);
                        EntitiesGizmo.DrawLine("56", pz, px_pz, c);
                        EntitiesGizmo.DrawLine("78", py_pz, ppx_py_pz, c);

                        EntitiesGizmo.DrawLine("13", s, py, c);
                        EntitiesGizmo.DrawLine("24",px, ppx, c);
                        EntitiesGizmo.DrawLine("57",pz, py_pz, c);
                        EntitiesGizmo.DrawLine("68",px_pz, ppx_py_pz, c);

                        EntitiesGizmo.DrawLine("15", s, pz, c);
                        EntitiesGizmo.DrawLine("26", px, px_pz, c);
                        EntitiesGizmo.DrawLine("37", py, py_pz, c);
                        EntitiesGizmo.DrawLine("48", ppx, ppx_py_pz, c);

                        // Outside the grid the same formula still runs, so labels can fall outside
                        // 0..count-1.
                        var txt = calculateIndex(x-1, y-1, z-1);
                        EntitiesGizmo.DrawText(txt.ToString(), ppx_py_pz, txt.ToString(), 1, 0);

                    }
                }
            }
        }
    }
}
