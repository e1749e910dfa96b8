// Replacement for the SharpGLTF.Toolkit vertex types GLTFExporter uses (the Toolkit package is not
// served): a position, one colour and four joint bindings per vertex.
using System;
using System.Linq;
using System.Numerics;

namespace SharpGLTF.Geometry.VertexTypes
{
    /// <summary>
    /// These interfaces hold fewer members than the Toolkit's; its IVertexGeometry, for example,
    /// also offers normals and tangents and can set a position.
    /// </summary>
    public interface IVertexGeometry
    {
        Vector3 GetPosition();
    }

    public interface IVertexMaterial
    {
        Vector4 GetColor();
    }

    public interface IVertexSkinning
    {
        int MaxBindings { get; }

        (int Joint, float Weight) GetBinding(int index);

        /// <summary>
        /// Keeps the MaxBindings heaviest bindings.
        /// </summary>
        void SetBindings(params (int Joint, float Weight)[] bindings);
    }

    public struct VertexPosition : IVertexGeometry, IEquatable<VertexPosition>
    {
        public Vector3 Position;

        public VertexPosition(Vector3 position)
        {
            Position = position;
        }

        public static implicit operator VertexPosition(Vector3 position) => new VertexPosition(position);

        public Vector3 GetPosition() => Position;

        public bool Equals(VertexPosition other) => Position.Equals(other.Position);
        public override bool Equals(object obj) => obj is VertexPosition other && Equals(other);
        public override int GetHashCode() => Position.GetHashCode();
    }

    public struct VertexColor1 : IVertexMaterial, IEquatable<VertexColor1>
    {
        public Vector4 Color;

        public VertexColor1(Vector4 color)
        {
            Color = color;
        }

        public static implicit operator VertexColor1(Vector4 color) => new VertexColor1(color);

        public Vector4 GetColor() => Color;

        public bool Equals(VertexColor1 other) => Color.Equals(other.Color);
        public override bool Equals(object obj) => obj is VertexColor1 other && Equals(other);
        public override int GetHashCode() => Color.GetHashCode();
    }

    public struct VertexJoints4 : IVertexSkinning, IEquatable<VertexJoints4>
    {
        public Vector4 Joints;
        public Vector4 Weights;

        public int MaxBindings => 4;

        public (int Joint, float Weight) GetBinding(int index) => ((int)Joints[index], Weights[index]);

        public void SetBindings(params (int Joint, float Weight)[] bindings)
        {
            var heaviest = bindings.OrderByDescending(b => b.Weight).Take(MaxBindings).ToArray();
            Joints = Vector4.Zero;
            Weights = Vector4.Zero;
            for (int i = 0; i < heaviest.Length; i++)
            {
                Joints[i] = heaviest[i].Joint;
                Weights[i] = heaviest[i].Weight;
            }
        }

        public bool Equals(VertexJoints4 other) => Joints.Equals(other.Joints) && Weights.Equals(other.Weights);
        public override bool Equals(object obj) => obj is VertexJoints4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Joints, Weights);
    }
}
