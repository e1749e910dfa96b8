// Replacement for the SharpGLTF.Toolkit mesh builders GLTFExporter uses (the Toolkit package is not
// served): vertices, triangle primitives and morph targets collected in memory, turned into real
// glTF meshes by ModelRoot.CreateMeshes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;

namespace SharpGLTF.Geometry
{
    public struct VertexBuilder<TvG, TvM, TvS> : IEquatable<VertexBuilder<TvG, TvM, TvS>>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        public TvG Geometry;
        public TvM Material;
        public TvS Skinning;

        public VertexBuilder(TvG geometry, TvM material, params (int JointIndex, float Weight)[] bindings)
        {
            Geometry = geometry;
            Material = material;
            Skinning = default;
            Skinning.SetBindings(bindings);
        }

        public bool Equals(VertexBuilder<TvG, TvM, TvS> other)
            => Geometry.Equals(other.Geometry) && Material.Equals(other.Material) && Skinning.Equals(other.Skinning);

        public override bool Equals(object obj) => obj is VertexBuilder<TvG, TvM, TvS> other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Geometry, Material, Skinning);
    }

    /// <summary>
    /// Checks or fixes each vertex before a primitive takes it.
    /// </summary>
    public class VertexPreprocessor<TvG, TvM, TvS>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        private bool _validate;

        /// <summary>
        /// From now on positions and colours must be finite, joint indices not negative, and
        /// joint weights are scaled to add up to one (glTF requires it).
        /// </summary>
        public void SetValidationPreprocessors()
        {
            _validate = true;
        }

        internal VertexBuilder<TvG, TvM, TvS> Apply(VertexBuilder<TvG, TvM, TvS> vertex)
        {
            if (!_validate) return vertex;
            Vector3 position = vertex.Geometry.GetPosition();
            if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
                throw new ArgumentException($"Vertex position {position} is not finite.", nameof(vertex));
            Vector4 color = vertex.Material.GetColor();
            if (!float.IsFinite(color.X) || !float.IsFinite(color.Y) || !float.IsFinite(color.Z) || !float.IsFinite(color.W))
                throw new ArgumentException($"Vertex colour {color} is not finite.", nameof(vertex));

            var bindings = Enumerable.Range(0, vertex.Skinning.MaxBindings).Select(i => vertex.Skinning.GetBinding(i)).Where(b => b.Weight > 0).ToArray();
            if (bindings.Any(b => b.Joint < 0 || !float.IsFinite(b.Weight)))
                throw new ArgumentException("Vertex joint bindings need joint indices of zero or more and finite weights.", nameof(vertex));
            float sum = bindings.Sum(b => b.Weight);
            if (sum > 0) vertex.Skinning.SetBindings(bindings.Select(b => (b.Joint, b.Weight / sum)).ToArray());
            return vertex;
        }
    }

    /// <summary>
    /// The vertices and indices of one primitive of a mesh, with its material.
    /// </summary>
    public class PrimitiveBuilder<TvG, TvM, TvS>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        private readonly MeshBuilder<TvG, TvM, TvS> _mesh;
        private readonly Dictionary<VertexBuilder<TvG, TvM, TvS>, int> _vertexIndices = new Dictionary<VertexBuilder<TvG, TvM, TvS>, int>();

        internal PrimitiveBuilder(MeshBuilder<TvG, TvM, TvS> mesh, MaterialBuilder material, int verticesPerPrimitive)
        {
            _mesh = mesh;
            Material = material;
            VerticesPerPrimitive = verticesPerPrimitive;
        }

        public MaterialBuilder Material { get; }

        public int VerticesPerPrimitive { get; }

        internal List<VertexBuilder<TvG, TvM, TvS>> Vertices { get; } = new List<VertexBuilder<TvG, TvM, TvS>>();

        internal List<int> Indices { get; } = new List<int>();

        /// <summary>
        /// Adds a triangle; equal vertices are stored once, and a triangle whose corners share a
        /// vertex is dropped.
        /// </summary>
        public void AddTriangle(VertexBuilder<TvG, TvM, TvS> a, VertexBuilder<TvG, TvM, TvS> b, VertexBuilder<TvG, TvM, TvS> c)
        {
            if (VerticesPerPrimitive != 3) throw new InvalidOperationException($"This primitive takes {VerticesPerPrimitive} vertices per element, not triangles.");
            int ia = UseVertex(a), ib = UseVertex(b), ic = UseVertex(c);
            if (ia == ib || ib == ic || ia == ic) return;
            Indices.Add(ia);
            Indices.Add(ib);
            Indices.Add(ic);
        }

        private int UseVertex(VertexBuilder<TvG, TvM, TvS> vertex)
        {
            vertex = _mesh.VertexPreprocessor.Apply(vertex);
            if (!_vertexIndices.TryGetValue(vertex, out int index))
            {
                index = Vertices.Count;
                Vertices.Add(vertex);
                _vertexIndices.Add(vertex, index);
            }
            return index;
        }
    }

    /// <summary>
    /// The position offsets of one morph target, keyed by the position of the base vertex.
    /// </summary>
    public class MorphTargetBuilder
    {
        internal Dictionary<Vector3, Vector3> Deltas { get; } = new Dictionary<Vector3, Vector3>();

        /// <summary>
        /// Every vertex at the key position moves by delta in this target.
        /// </summary>
        public void SetVertexDelta(Vector3 key, Vector3 delta)
        {
            Deltas[key] = delta;
        }

        internal Vector3 GetDelta(Vector3 position) => Deltas.TryGetValue(position, out Vector3 delta) ? delta : Vector3.Zero;
    }

    public class MeshBuilder<TvG, TvM, TvS>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        private readonly List<MorphTargetBuilder> _morphTargets = new List<MorphTargetBuilder>();

        public MeshBuilder(string name = null)
        {
            Name = name;
        }

        public string Name { get; set; }

        public VertexPreprocessor<TvG, TvM, TvS> VertexPreprocessor { get; } = new VertexPreprocessor<TvG, TvM, TvS>();

        internal List<PrimitiveBuilder<TvG, TvM, TvS>> Primitives { get; } = new List<PrimitiveBuilder<TvG, TvM, TvS>>();

        internal IReadOnlyList<MorphTargetBuilder> MorphTargets => _morphTargets;

        /// <summary>
        /// The primitive of a material and element size, created on first use.
        /// </summary>
        public PrimitiveBuilder<TvG, TvM, TvS> UsePrimitive(MaterialBuilder material, int primitiveVertexCount = 3)
        {
            PrimitiveBuilder<TvG, TvM, TvS> primitive = Primitives.Find(p => p.Material == material && p.VerticesPerPrimitive == primitiveVertexCount);
            if (primitive == null) Primitives.Add(primitive = new PrimitiveBuilder<TvG, TvM, TvS>(this, material, primitiveVertexCount));
            return primitive;
        }

        /// <summary>
        /// The morph target at an index; targets up to it are created, empty ones move nothing.
        /// </summary>
        public MorphTargetBuilder UseMorphTarget(int index)
        {
            while (_morphTargets.Count <= index) _morphTargets.Add(new MorphTargetBuilder());
            return _morphTargets[index];
        }
    }
}
