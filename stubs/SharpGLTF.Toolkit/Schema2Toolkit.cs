// Replacement for the SharpGLTF.Toolkit CreateMeshes extension GLTFExporter uses (the Toolkit
// package is not served): writes mesh builders into a SharpGLTF.Core model as real glTF meshes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;

namespace SharpGLTF.Schema2
{
    public static class Schema2Toolkit
    {
        /// <summary>
        /// Adds one glTF mesh per builder: a triangle primitive per builder primitive with
        /// POSITION, COLOR_0, JOINTS_0 and WEIGHTS_0, the indices, and the morph targets' POSITION
        /// offsets. Materials of the same builder are shared.
        /// </summary>
        public static IReadOnlyList<Mesh> CreateMeshes<TvG, TvM, TvS>(this ModelRoot root, params MeshBuilder<TvG, TvM, TvS>[] meshBuilders)
            where TvG : struct, IVertexGeometry
            where TvM : struct, IVertexMaterial
            where TvS : struct, IVertexSkinning
        {
            var materials = new Dictionary<MaterialBuilder, Material>();
            var meshes = new List<Mesh>();
            foreach (MeshBuilder<TvG, TvM, TvS> meshBuilder in meshBuilders)
            {
                Mesh mesh = root.CreateMesh(meshBuilder.Name);
                foreach (PrimitiveBuilder<TvG, TvM, TvS> primitiveBuilder in meshBuilder.Primitives.Where(p => p.Indices.Count > 0))
                {
                    if (!materials.TryGetValue(primitiveBuilder.Material, out Material material))
                    {
                        material = root.CreateMaterial(primitiveBuilder.Material.Name);
                        // The material gets only the builder's name and a default
                        // metallic-roughness setup, while the Toolkit copies the MaterialBuilder's
                        // channels, such as base colour and textures, into the new material.
                        material.InitializePBRMetallicRoughness();
                        materials.Add(primitiveBuilder.Material, material);
                    }

                    var vertices = primitiveBuilder.Vertices;
                    MeshPrimitive primitive = mesh.CreatePrimitive();
                    primitive.DrawPrimitiveType = PrimitiveType.TRIANGLES;
                    primitive.Material = material;
                    primitive.SetVertexAccessor("POSITION", Vertices(root, vertices.Select(v => v.Geometry.GetPosition()).ToArray(), DimensionType.VEC3));
                    primitive.SetVertexAccessor("COLOR_0", Vertices(root, vertices.Select(v => v.Material.GetColor()).ToArray(), DimensionType.VEC4));
                    primitive.SetVertexAccessor("JOINTS_0", Joints(root, vertices.Select(v => v.Skinning).ToArray()));
                    primitive.SetVertexAccessor("WEIGHTS_0", Vertices(root, vertices.Select(v => Weights(v.Skinning)).ToArray(), DimensionType.VEC4));

                    var indexView = root.UseBufferView(MemoryMarshal.AsBytes(primitiveBuilder.Indices.Select(i => (uint)i).ToArray().AsSpan()).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
                    Accessor indices = root.CreateAccessor();
                    indices.SetIndexData(indexView, 0, primitiveBuilder.Indices.Count, IndexEncodingType.UNSIGNED_INT);
                    primitive.SetIndexAccessor(indices);

                    for (int t = 0; t < meshBuilder.MorphTargets.Count; t++)
                    {
                        MorphTargetBuilder target = meshBuilder.MorphTargets[t];
                        Vector3[] deltas = vertices.Select(v => target.GetDelta(v.Geometry.GetPosition())).ToArray();
                        primitive.SetMorphTargetAccessors(t, new Dictionary<string, Accessor> { ["POSITION"] = Vertices(root, deltas, DimensionType.VEC3) });
                    }
                }
                if (meshBuilder.MorphTargets.Count > 0) mesh.SetMorphWeights(new float[meshBuilder.MorphTargets.Count]);
                meshes.Add(mesh);
            }
            return meshes;
        }

        private static Vector4 Weights(IVertexSkinning skinning)
            => new Vector4(skinning.GetBinding(0).Weight, skinning.GetBinding(1).Weight, skinning.GetBinding(2).Weight, skinning.GetBinding(3).Weight);

        private static Accessor Vertices<T>(ModelRoot root, T[] values, DimensionType dimensions) where T : unmanaged
            => VertexAccessor(root, MemoryMarshal.AsBytes(values.AsSpan()).ToArray(), values.Length, dimensions, EncodingType.FLOAT);

        /// <summary>
        /// Joint indices as unsigned shorts, as glTF allows for JOINTS_0.
        /// </summary>
        private static Accessor Joints<TvS>(ModelRoot root, TvS[] skinning) where TvS : struct, IVertexSkinning
        {
            var joints = new ushort[skinning.Length * 4];
            for (int v = 0; v < skinning.Length; v++)
                for (int j = 0; j < 4; j++) joints[v * 4 + j] = checked((ushort)skinning[v].GetBinding(j).Joint);
            return VertexAccessor(root, MemoryMarshal.AsBytes(joints.AsSpan()).ToArray(), skinning.Length, DimensionType.VEC4, EncodingType.UNSIGNED_SHORT);
        }

        private static Accessor VertexAccessor(ModelRoot root, byte[] data, int count, DimensionType dimensions, EncodingType encoding)
        {
            BufferView view = root.UseBufferView(data, 0, null, 0, BufferMode.ARRAY_BUFFER);
            Accessor accessor = root.CreateAccessor();
            accessor.SetVertexData(view, 0, count, dimensions, encoding, false);
            accessor.UpdateBounds();
            return accessor;
        }
    }
}
