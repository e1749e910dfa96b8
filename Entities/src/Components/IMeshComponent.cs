/*
 * Exposes a mesh's geometry, its vertex, UV, normal and colour arrays, and its skinning data,
 * namely bind poses, bone weights, bones and blendshapes, as read-only members; Visible is the
 * only member that can also be set.
 */
using System.Collections.Generic;
using System.Numerics;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;

namespace Entities.Components
{
    /// <summary>
    /// The geometry and skinning data of a mesh on an entity.
    /// </summary>
    public interface IMeshComponent
    {
        bool Visible { get; set; }
        bool IsSkinnedMesh { get; }
        int[] triangles { get; }
        int[] materialIndices { get; }
        int[] smoothingGroups { get; }
        Vector2[] uv { get; }
        Vector2[] uv2 { get; }
        Vector2[] uv3 { get; }
        Vector2[] uv4 { get; }
        Vector3[] normals { get; }
        Vector3[] vertices { get; }
        EntityTypes.Color.Color[] colors { get; }
        Matrix4x4[] bindPoses { get; }
        NodeMatrixPose BindPoseSnapshot { get; }
        BoneWeight[] boneWeights { get; }
        BoneWeight1[] boneWeights1 { get; }
        TransformComponent[] bones { get; }
        Blendshape[] blendshapes { get; }
        /// <summary>
        /// Each int key maps to a list of ints, so a single key can stand for several indices.
        /// </summary>
        Dictionary<int, List<int>> mapControlPointToVertices { get; }
    }
}
