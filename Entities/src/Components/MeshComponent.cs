/*
 * Holds an entity's mesh data in MessagePack-keyed fields and exposes it through overrides of the
 * base mesh properties. Each setter stores the value, and most then raise the matching change
 * event. The bones and rootBone setters also rebuild the base class mapping references, which are
 * what gets persisted. OnDeserialize later turns those references back into live bone links.
 * mapControlPointToVertices groups triangle index positions by control point, and IsSkinnedMesh
 * checks for blend shapes or complete skinning data.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Pipeline;
using EntityTypes.Animation.Attributes;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Color = EntityTypes.Color.Color;

namespace Entities.Components
{
    /// <summary>
    /// Concrete mesh storing all data in MessagePack-keyed fields. Most setters raise their change
    /// event with the new value, even when it is unchanged.
    /// </summary>
    [MessagePackObject]
    public class MeshComponent : MeshBaseComponent
    {
        [MessagePack.Key("normals")] private Vector3[] _normals;

        /// <summary>
        /// Each UV channel has its own field and its own change event. The setters do not check
        /// array length against the vertex count.
        /// </summary>
        [MessagePack.Key("uv")] private Vector2[] _uv;
        [MessagePack.Key("uv2")] private Vector2[] _uv2;
        [MessagePack.Key("uv3")] private Vector2[] _uv3;
        [MessagePack.Key("uv4")] private Vector2[] _uv4;

        /// <summary>
        /// A flat index list with three entries per triangle. The base VerticesWithMaterials reads
        /// triangle i at position i*3.
        /// </summary>
        [MessagePack.Key("triangles")] private int[] _triangles;

        /// <summary>
        /// Persisted under the key triangleMappingInformation. Renaming the key breaks existing
        /// files.
        /// </summary>
        [MessagePack.Key("triangleMappingInformation")]
        private int[] _triangleIndexToControlPoint;
        
        /// <summary>
        /// One entry per triangle, aligned with triangle i in triangles, as VerticesWithMaterials
        /// expects.
        /// </summary>
        [MessagePack.Key("materialIndices")] private int[] _materialIndices;
        
        [MessagePack.Key("smoothingGroups")] 
        private int[] _smoothingGroups;


        [MessagePack.Key("vertices")] private Vector3[] _vertices;
        [MessagePack.Key("colors")] private Color[] _colors;
        /// <summary>
        /// New instances start with an alpha of 1.
        /// </summary>
        [MessagePack.Key("alpha")] private Alpha _alpha = new Alpha(1f);

        /// <summary>
        /// Must be index-aligned with bones and of the same length, because ResetToBindPose reads
        /// bindPoses[index] for each bones[index].
        /// </summary>
        [MessagePack.Key("bindPoses")] private Matrix4x4[] _bindPoses;
        [MessagePack.Key("BindPoseSnapshot")] private NodeMatrixPose _bindPoseSnapshot;
        [MessagePack.Key("boneWeights")] private BoneWeight[] _boneWeights;
        [MessagePack.Key("boneWeights1")] private BoneWeight1[] _boneWeights1;


        /// <summary>
        /// CalculateDeformedVerticesOnCPU uses only element 0, and ResetBlendshapeWeights iterates
        /// over all of them, so a mesh used with those methods needs a non-null array.
        /// </summary>
        [MessagePack.Key("blendshapes")] private Blendshape[] _blendShapes;


        /// <summary>
        /// Handlers receive the stored array reference itself, so a handler that changes the array
        /// changes the mesh data. With no subscribers, the null-conditional invoke does nothing.
        /// </summary>
        public override event EventHandler<Vector3[]> onNormalsChanged;
        public override event EventHandler<Vector2[]> onUvChanged;
        public override event EventHandler<Vector2[]> onUv2Changed;
        public override event EventHandler<Vector2[]> onUv3Changed;
        public override event EventHandler<Vector2[]> onUv4Changed;
        public override event EventHandler<int[]> onTrianglesChanged;
        public override event EventHandler<Vector3[]> onVerticesChanged;
        public override event EventHandler<Color[]> onMeshColorsChanged;
        public override event EventHandler<Alpha> onMeshAlphaChanged;
        public override event EventHandler<Matrix4x4[]> onBindPosesChanged;
        public override event EventHandler<BoneWeight[]> onBoneWeightsChanged;
        public override event EventHandler<BoneWeight1[]> onBoneWeights1Changed;
        public override event EventHandler<TransformComponent[]> onBonesChanged;
        public override event EventHandler<TransformComponent> onRootBoneChanged;

        [IgnoreMember]
        public override Vector2[] uv
        {
            get => _uv;
            set
            {
                _uv = value;
                onUvChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Vector2[] uv2
        {
            get => _uv2;
            set
            {
                _uv2 = value;
                onUv2Changed?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Vector2[] uv3
        {
            get => _uv3;
            set
            {
                _uv3 = value;
                onUv3Changed?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Vector2[] uv4
        {
            get => _uv4;
            set
            {
                _uv4 = value;
                onUv4Changed?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Vector3[] normals
        {
            get => _normals;
            set
            {
                _normals = value;
                onNormalsChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override int[] triangles
        {
            get => _triangles;
            set
            {
                _triangles = value;
                onTrianglesChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Dictionary<int, List<int>> mapControlPointToVertices
        {
            get
            {
                // A new dictionary is built on every read, so the cost grows with
                // triangles.Length. Callers that read it repeatedly should keep the result. A null
                // triangles array throws on the next line.
                var dictionary = new Dictionary<int, List<int>>();
                var numIndices = triangles.Length;
                for (var index = 0; index < numIndices; index++)
                {
                    // Without a mapping table, the key is the vertex index at that position. For
                    // example, triangles {0,1,2,2,1,3} gives 0→[0], 1→[1,4], 2→[2,3], 3→[5]. The
                    // lists hold positions in triangles, not vertex indices. When the table
                    // exists, it must be at least as long as triangles.
                    var controlIndex = _triangleIndexToControlPoint != null ? _triangleIndexToControlPoint[index] : triangles[index];
                    if (!dictionary.ContainsKey(controlIndex))
                    {
                        dictionary.Add(controlIndex, new List<int> {index});
                    }
                    else
                    {
                        dictionary[controlIndex].Add(index);
                    }
                }

                return dictionary;
            }
        }

        [IgnoreMember]
        public override int[] materialIndices
        {
            get => _materialIndices;
            // No change event is raised for material indices, smoothing groups, the bind pose
            // snapshot or blend shapes.
            set => _materialIndices = value;
        }
        
        [IgnoreMember]
        public override int[] smoothingGroups
        {
            get => _smoothingGroups;
            set
            {
                _smoothingGroups = value;
            }
        }

        [IgnoreMember]
        public override Vector3[] vertices
        {
            get => _vertices;
            set
            {
                _vertices = value;
                // The base CalculateDeformedVerticesOnCPU copies this array into its cache. A
                // change in vertex count makes that cache rebuild on the next call.
                onVerticesChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Color[] colors
        {
            get => _colors;
            set
            {
                _colors = value;
                onMeshColorsChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Alpha alpha
        {
            get => _alpha;
            set
            {
                _alpha = value;
                onMeshAlphaChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override NodeMatrixPose BindPoseSnapshot
        {
            get => this._bindPoseSnapshot;
            set
            {
                this._bindPoseSnapshot = value;
            }
        }

        [IgnoreMember]
        public override Matrix4x4[] bindPoses
        {
            get => _bindPoses;
            set
            {
                _bindPoses = value;
                // Replacing bind poses does not touch bones. Keeping both arrays aligned is the
                // caller's job.
                onBindPosesChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override BoneWeight[] boneWeights
        {
            get => _boneWeights;
            set
            {
                _boneWeights = value;
                // IsSkinnedMesh counts a mesh as skinned when either boneWeights or boneWeights1
                // has entries, so both forms can be set.
                onBoneWeightsChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override BoneWeight1[] boneWeights1
        {
            get => _boneWeights1;
            set
            {
                _boneWeights1 = value;
                onBoneWeights1Changed?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override TransformComponent[] bones
        {
            get => _bones;
            set
            {
                // The live array is stored as given. The mapping holds what is persisted and what
                // CopyReferencesFrom and OnDeserialize read back.
                _bones = value;
                // Clears the mapping first, like rootBone, so assigning bones again replaces entries.
                _bonesMappingReference.Clear();
                // Assigning null leaves the mapping empty. After deserialization, bones is then an
                // empty array, not null.
                if (value != null) _bonesMappingReference.AddComponent(value);
                onBonesChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override TransformComponent rootBone
        {
            get => _rootBone;
            set
            {
                // The live field is set before the mapping is rebuilt, so an onRootBoneChanged
                // handler already reads the new value.
                _rootBone = value;
                // Clearing first keeps at most one root bone entry, which OnDeserialize needs for
                // Single.
                _rootBoneMappingReference.Clear();
                // A null root bone leaves the mapping empty. The base OnDeserialize then leaves
                // _rootBone unchanged.
                if(value != null) _rootBoneMappingReference.AddComponent(value);
                onRootBoneChanged?.Invoke(this, value);
            }
        }
        
        [IgnoreMember]
        [DynamicListAnimationTarget("blendshape", "name")]
        [ExposedPropertyList("Blendshapes", false, false, true)]
        public override Blendshape[] blendshapes
        {
            get => _blendShapes;
            set
            {
                // Unlike most setters, this one raises no event, so listeners are not told when
                // the blend shapes are replaced.
                _blendShapes = value;
            }
        }

        /// <summary>
        /// Any blend shape counts as skinned. Otherwise bind poses, some weights and bones are all
        /// required.
        /// </summary>
        [IgnoreMember]
        public override bool IsSkinnedMesh =>
            blendshapes?.Length > 0 ||
            (bindPoses?.Length > 0 &&
             (boneWeights?.Length > 0 ||
              boneWeights1?.Length > 0) &&
             bones?.Length > 0);
        
        /// <summary>
        /// Null when the component has no entity. ResetToBindPose falls back to the root bone's
        /// parent only in that case.
        /// </summary>
        [IgnoreMember]
        public override TransformComponent entityTransform => entity?.transform;

        [IgnoreMember]
        public override string FriendlyName => "Mesh";

        public override void OnDeserialize()
        {
            // Without an entity there is no world to resolve references against, so
            // deserialization is skipped.
            if (this.entity == null) return;
            // The base resolves bone and root bone references against entity.world and
            // deserializes the bind pose snapshot. It must run before bones or BindPoseSnapshot
            // are used.
            base.OnDeserialize();
        }
    }
}
