using System;
using System.Numerics;
using MessagePack;

namespace Entities.Physics
{
    /// <summary>
    /// Axis-aligned bounding box given by its center and its extents (half the size on each
    /// axis).
    /// </summary>
    [MessagePackObject]
    public struct Bounds
    {
        [Key("center")] public Vector3 Center;
        [Key("extents")] public Vector3 Extents;

        public Bounds(Vector3 center)
        {
            Center = center;
            Extents = Vector3.Zero;
        }

        public Bounds(Vector3 center, Vector3 extents)
        {
            Center = center;
            Extents = extents;
        }

        [IgnoreMember]
        public Vector3 Size
        {
            get => Extents * 2f;
            set => Extents = value * 0.5f;
        }

        [IgnoreMember]
        public Vector3 Min => Center - Extents;

        [IgnoreMember]
        public Vector3 Max => Center + Extents;

        private void SetMinMax(Vector3 min, Vector3 max)
        {
            Extents = (max - min) * 0.5f;
            Center = min + Extents;
        }

        /// <summary>
        /// Grows the box so that it holds the point.
        /// </summary>
        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(Min, point), Vector3.Max(Max, point));
        }

        /// <summary>
        /// Grows the box so that it holds the other box.
        /// </summary>
        public void Encapsulate(Bounds bounds)
        {
            SetMinMax(Vector3.Min(Min, bounds.Min), Vector3.Max(Max, bounds.Max));
        }

        /// <summary>
        /// Moves every face of the box out by amount.
        /// </summary>
        public void Expand(float amount)
        {
            Extents += new Vector3(amount, amount, amount);
        }

        /// <summary>
        /// The axis-aligned box that holds this box rotated about its center.
        /// </summary>
        public Bounds AABBRotation(Quaternion rotation)
        {
            var m = Matrix4x4.CreateFromQuaternion(rotation);
            var extents = new Vector3(
                MathF.Abs(m.M11) * Extents.X + MathF.Abs(m.M21) * Extents.Y + MathF.Abs(m.M31) * Extents.Z,
                MathF.Abs(m.M12) * Extents.X + MathF.Abs(m.M22) * Extents.Y + MathF.Abs(m.M32) * Extents.Z,
                MathF.Abs(m.M13) * Extents.X + MathF.Abs(m.M23) * Extents.Y + MathF.Abs(m.M33) * Extents.Z);
            return new Bounds(Center, extents);
        }
    }
}
