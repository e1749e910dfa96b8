using System.Collections.Generic;
using Entities.Components;
using Entities.Components.Physics;
using Entities.Physics;
using EntityMathematics.Extensions;
using EntityTypes.Bones;
using System.Numerics;

namespace Entities.Helper
{
    /// <summary>
    /// Builds collision data from skinned meshes: every vertex belongs to the bone that weighs it
    /// most, and is taken into that bone's bind space.
    /// </summary>
    public static class CreationTools
    {
        /// <summary>
        /// One box per bone of the skin (same index as skin.bones) around the vertices the bone
        /// owns, in the bone's bind space; a bone that owns no vertex gets an empty box.
        /// </summary>
        public static Bounds[] GetBoundsFromSkin(MeshBaseComponent skin)
        {
            var bones = skin.bones ?? new TransformComponent[0];
            var bounds = new Bounds[bones.Length];
            var started = new bool[bones.Length];
            var vertices = skin.vertices;
            if (vertices == null) return bounds;

            for (int v = 0; v < vertices.Length; v++)
            {
                int bone = GetOwnerBone(skin, v);
                if (bone < 0 || bone >= bones.Length) continue;
                var local = ToBoneSpace(skin, bone, vertices[v]);
                if (!started[bone])
                {
                    bounds[bone] = new Bounds(local);
                    started[bone] = true;
                }
                else bounds[bone].Encapsulate(local);
            }
            return bounds;
        }

        /// <summary>
        /// Adds a mesh collider to each bone of the mesh that owns vertices and has none yet, made
        /// of the bone's vertices and of the triangles whose three corners the bone owns.
        /// </summary>
        public static void CreateCollidersOnMesh(MeshComponent mesh)
        {
            if (mesh?.bones == null || mesh.vertices == null) return;
            var vertices = mesh.vertices;
            var triangles = mesh.triangles ?? new int[0];
            var owners = new int[vertices.Length];
            for (int v = 0; v < vertices.Length; v++)
                owners[v] = GetOwnerBone(mesh, v);

            for (int bone = 0; bone < mesh.bones.Length; bone++)
            {
                var boneTransform = mesh.bones[bone];
                if (boneTransform?.entity == null || boneTransform.entity.GetComponent<MeshColliderComponent>() != null)
                    continue;

                var remap = new Dictionary<int, int>();
                var boneVertices = new List<Vector3>();
                for (int v = 0; v < vertices.Length; v++)
                {
                    if (owners[v] != bone) continue;
                    remap[v] = boneVertices.Count;
                    boneVertices.Add(ToBoneSpace(mesh, bone, vertices[v]));
                }
                if (boneVertices.Count == 0) continue;

                var boneTriangles = new List<int>();
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                {
                    if (remap.TryGetValue(triangles[t], out int a) && remap.TryGetValue(triangles[t + 1], out int b) && remap.TryGetValue(triangles[t + 2], out int c))
                        boneTriangles.AddRange(new[] { a, b, c });
                }

                var shape = new MeshComponent { vertices = boneVertices.ToArray(), triangles = boneTriangles.ToArray() };
                var collider = boneTransform.entity.AddComponent<MeshColliderComponent>();
                collider.FromMeshComponent(shape, false);
            }
        }

        /// <summary>
        /// Index of the bone with the largest weight on the vertex, or -1 when it has no weight.
        /// </summary>
        private static int GetOwnerBone(MeshBaseComponent skin, int vertex)
        {
            var weights = skin.boneWeights;
            if (weights == null || vertex >= weights.Length) return -1;
            BoneWeight w = weights[vertex];
            int bone = -1;
            float best = 0;
            if (w.weight0 > best) { best = w.weight0; bone = w.boneIndex0; }
            if (w.weight1 > best) { best = w.weight1; bone = w.boneIndex1; }
            if (w.weight2 > best) { best = w.weight2; bone = w.boneIndex2; }
            if (w.weight3 > best) { best = w.weight3; bone = w.boneIndex3; }
            return bone;
        }

        private static Vector3 ToBoneSpace(MeshBaseComponent skin, int bone, Vector3 vertex)
        {
            var bindPoses = skin.bindPoses;
            return bindPoses != null && bone < bindPoses.Length ? bindPoses[bone].MultiplyPoint(vertex) : vertex;
        }
    }
}
