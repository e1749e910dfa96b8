/*
 * Abstract base for mesh components that keeps serialized bone references, rebuilds bone
 * transforms from bind poses, and deforms vertices by blendshape weights on the CPU. Bone and
 * root-bone links are stored as MappingReference objects for MessagePack. OnDeserialize or
 * CopyReferencesFrom resolves them into TransformComponent fields, so those fields hold current
 * bones only after one of them runs. ResetToBindPose reads bones and bindPoses as parallel arrays
 * and writes local position and rotation back to each bone. CalculateDeformedVerticesOnCPU keeps a
 * per-vertex, per-channel offset table and an output buffer in private fields, and rebuilds both
 * whenever the vertex count, channel count or involved-index set changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using Entities.Components.Mesh;
using Entities.Persistence.IWorld;
using MessagePack;
using Serilog;
using EntityTypes.Animation.Attributes;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using Color = EntityTypes.Color.Color;

namespace Entities.Components
{
    /// <summary>
    /// Geometry and skinning data are declared abstract here, so derived classes supply the storage
    /// and raise the change events, while this class holds the algorithms shared across them.
    /// </summary>
    [MessagePackObject]
    public abstract class MeshBaseComponent : ViewObjectBaseComponent, IMeshComponent, IDeserializerHandler
    {
        /// <summary>
        /// Serialized list of bone references; _bones is resolved from it and has to be refreshed
        /// whenever this reference is replaced or deserialized.
        /// </summary>
        [MessagePack.Key("_bonesMappingReference")] 
        protected MappingReference _bonesMappingReference { get; set; } = new MappingReference();
        /// <summary>
        /// The resolution code calls Single() whenever this has any entry, so it must hold at most
        /// one; two or more entries throw during resolution.
        /// </summary>
        [MessagePack.Key("_rootBoneMappingReference")]
        protected MappingReference _rootBoneMappingReference { get; set; } = new MappingReference();

        /// <summary>
        /// Runtime bones, excluded from serialization and filled by casting each entry of
        /// _bonesMappingReference in order.
        /// </summary>
        [IgnoreMember] protected TransformComponent[] _bones { get; set; }
        /// <summary>
        /// Keeps its previous value when the root-bone reference is empty, since both resolution
        /// paths assign it only when an entry exists.
        /// </summary>
        [IgnoreMember] protected TransformComponent _rootBone { get; set; }
        [IgnoreMember]
        private Vector3[] _deformedVertices = null;
        [IgnoreMember] 
        private Vector3[][] _shapeVertexOffsets = null;
        [IgnoreMember]
        private int[] _cachedInvolvedIndices = null;

        public abstract event EventHandler<Vector3[]> onNormalsChanged;
        public abstract event EventHandler<Vector2[]> onUvChanged;
        public abstract event EventHandler<Vector2[]> onUv2Changed;
        public abstract event EventHandler<Vector2[]> onUv3Changed;
        public abstract event EventHandler<Vector2[]> onUv4Changed;
        public abstract event EventHandler<int[]> onTrianglesChanged;
        public abstract event EventHandler<Vector3[]> onVerticesChanged;
        public abstract event EventHandler<EntityTypes.Color.Color[]> onMeshColorsChanged;
        public abstract event EventHandler<Alpha> onMeshAlphaChanged;
        public abstract event EventHandler<Matrix4x4[]> onBindPosesChanged;
        public abstract event EventHandler<BoneWeight[]> onBoneWeightsChanged;
        public abstract event EventHandler<BoneWeight1[]> onBoneWeights1Changed;
        public abstract event EventHandler<TransformComponent[]> onBonesChanged;
        public abstract event EventHandler<TransformComponent> onRootBoneChanged;
        [IgnoreMember] public abstract bool IsSkinnedMesh { get; }

        [IgnoreMember] public abstract TransformComponent entityTransform { get; }
        [IgnoreMember] public abstract int[] triangles { get; set; }
        [IgnoreMember] public abstract int[] materialIndices { get; set; }
        [IgnoreMember] public abstract int[] smoothingGroups { get; set; }
        [IgnoreMember] public abstract Vector2[] uv { get; set; }
        [IgnoreMember] public abstract Vector2[] uv2 { get; set; }
        [IgnoreMember] public abstract Vector2[] uv3 { get; set; }
        [IgnoreMember] public abstract Vector2[] uv4 { get; set; }
        [IgnoreMember] public abstract Vector3[] normals { get; set; }
        [IgnoreMember] public abstract Vector3[] vertices { get; set; }
        [IgnoreMember] public abstract EntityTypes.Color.Color[] colors { get; set; }
        [IgnoreMember] public abstract Alpha alpha { get; set; }
        [IgnoreMember] public abstract Matrix4x4[] bindPoses { get; set; }
        [IgnoreMember] public abstract NodeMatrixPose BindPoseSnapshot { get; set; }
        [IgnoreMember] public abstract BoneWeight[] boneWeights { get; set; }
        [IgnoreMember] public abstract BoneWeight1[] boneWeights1 { get; set; }
        [IgnoreMember] public abstract TransformComponent[] bones { get; set; }
        [IgnoreMember] public abstract TransformComponent rootBone { get; set; }
        [IgnoreMember] public abstract Blendshape[] blendshapes { get; set; }
        [IgnoreMember]
        public abstract Dictionary<int, List<int>> mapControlPointToVertices { get; }

        /// <summary>
        /// Replaces both references with fresh copies of the other component's, so the two
        /// components do not share reference objects. It then resolves bones and root bone from
        /// those copies.
        /// </summary>
        internal void CopyReferencesFrom(MeshBaseComponent meshBaseComponent)
        {
            this._bonesMappingReference = new MappingReference();
            this._bonesMappingReference.CopyFrom(meshBaseComponent._bonesMappingReference);
            this._bones = this._bonesMappingReference.Select(x => (TransformComponent) x).ToArray();
            
            this._rootBoneMappingReference = new MappingReference();
            this._rootBoneMappingReference.CopyFrom(meshBaseComponent._rootBoneMappingReference);
            if (_rootBoneMappingReference.Select(x => (TransformComponent) x).Any())
            {
                _rootBone = _rootBoneMappingReference.Select(x => (TransformComponent) x).Single();
            }
        }
        
        /// <summary>
        /// Must run once the component is attached to an entity, because the references are
        /// resolved against entity.world; a null BindPoseSnapshot is skipped.
        /// </summary>
        public virtual void OnDeserialize()
        {
            this._bonesMappingReference.OnDeserialize(this.entity.world);
            this._rootBoneMappingReference.OnDeserialize(this.entity.world);

            this._bones = this._bonesMappingReference.Select(x => (TransformComponent) x).ToArray();
            if (_rootBoneMappingReference.Select(x => (TransformComponent) x).Any()) 
                _rootBone = _rootBoneMappingReference.Select(x => (TransformComponent) x).Single();
            this.BindPoseSnapshot?.Deserialize(this.entity.world);
            
            
        }

        /// <summary>
        /// Returns without change when the other world is null; otherwise each reference rebuilds
        /// its entries from the matching reference on the given component.
        /// </summary>
        [Obsolete("This concept should be replaced. See https://tracker.example/browse/RS2-5394 for more details.")]
        public void RecoverTransformsFromOriginal(MeshBaseComponent meshBaseComponent, IWorldOfEntities otherWorld)
        {
            if(otherWorld == null) return;
            this._bonesMappingReference.RecoverTransformsFromOriginal(this.entity, otherWorld, meshBaseComponent._bonesMappingReference);
            this._rootBoneMappingReference.RecoverTransformsFromOriginal(this.entity, otherWorld, meshBaseComponent._rootBoneMappingReference);
        }

        /// <summary>
        /// Calls ResetChannelsWeights on every blendshape, in array order.
        /// </summary>
        public void ResetBlendshapeWeights()
        {
            foreach (var bs in blendshapes)
            {
                bs.ResetChannelsWeights();
            }
        }
        
        /// <summary>
        /// Derives each bone's local position and rotation from its bind pose and writes them to
        /// the bone; the decomposed scale is not applied. bones and bindPoses are read by the same
        /// index, so bindPoses needs at least as many entries as bones.
        /// </summary>
        public void ResetToBindPose()
        {
            ILogger logger = Logger.GetLogger();
            Dictionary<TransformComponent, TransformComponent> cachedBonesParentTransform = new Dictionary<TransformComponent, TransformComponent>();
            // Records the current parent of each bone whose parent is not itself in bones,
            // including bones with a null parent, for use in the second pass.
            for (int index = 0; index < bones.Length; index++)
            {
                if (!bones.Contains(bones[index].parent))
                {
                    cachedBonesParentTransform.Add(bones[index], bones[index].parent);
                }
            }

            // Reads rootBone.parent only when no entity is present, so a null root bone or parent
            // throws here in that case.
            Matrix4x4 meshTransformMatrix = entity != null ? entity.transform.localToWorldMatrix : rootBone.parent.localToWorldMatrix;

            var invertMeshTransform = new Matrix4x4();
            // A singular mesh matrix logs an error and returns before any bone is changed.
            if (!Matrix4x4.Invert(meshTransformMatrix, out invertMeshTransform))
            {
                logger.Error("Cannot invert mesh transform matrix, aborting skinning mesh export.");
                return;
            }
            
            if (Matrix4x4.Decompose(Matrix4x4.Transpose(invertMeshTransform), out var meshScale, out var meshRot,
                out var meshPos))
            {
            }
            
            if (Matrix4x4.Decompose(Matrix4x4.Transpose(meshTransformMatrix), out var meshCScale1, out var meshCRot1,
                out var meshCPos1))
            {
            }
                        
            // Precompute all bind pose in world space
            Dictionary<TransformComponent, Matrix4x4> localBindPoseMatrix = new Dictionary<TransformComponent, Matrix4x4>();
            Dictionary<TransformComponent, Matrix4x4> localBindPoseMatrixCompleteTransform = new Dictionary<TransformComponent, Matrix4x4>();
            for (int index = 0; index < bones.Length; index++)
            {
                var bone = bones[index];
                var boneBindPose = bindPoses[index];

                // Removing the invert mesh transform from bindpose.
                var boneBindPoseMultInvertMeshTransform1 = boneBindPose * invertMeshTransform;
                
                var boneCompleteTransformMatrix = boneBindPoseMultInvertMeshTransform1;
                // The inverse of the bind pose with the mesh transform removed is the bone's
                // bind-time matrix in world space. The uninverted matrix is kept as well, to take
                // a child's matrix into this bone's space. A singular matrix throws before any
                // bone is changed.
                if (!Matrix4x4.Invert(boneCompleteTransformMatrix, out var boneInvertLocalMatrix))
                {
                    throw new Exception("Cannot invert local bone matrix");
                }

                localBindPoseMatrix[bone] = boneInvertLocalMatrix; // Try to get the local TR matrix of bindpose
                localBindPoseMatrixCompleteTransform[bone] = boneCompleteTransformMatrix; // Full transformation 
            }

            // Assigning the correct local TR to each bone
            for (int index = 0; index < bones.Length; index++)
            {
                // Parents outside bones are never moved by this loop, and parents inside bones are
                // read from the precomputed tables, so the order of the bones array does not
                // affect the result.
                var bone = bones[index];
                var boneTRMatrix = localBindPoseMatrix[bone];
                // For a parent inside bones, the parent's stored world-to-bone matrix times the
                // child's world matrix gives the child relative to the parent's bind pose, not its
                // current pose.
                if (bones.Contains(bone.parent))
                {
                    boneTRMatrix = localBindPoseMatrixCompleteTransform[bones.First(x => x == bone.parent)] * boneTRMatrix;
                }
                else
                {
                    // Fix the worldspace of the bone parent... 
                    var bParent = cachedBonesParentTransform[bone];
                    // Parent is outside the bones: its current worldToLocalMatrix gives the local
                    // matrix relative to the live parent. A bone with no parent keeps the world matrix.
                    if (bParent != null)
                        boneTRMatrix = bParent.worldToLocalMatrix * boneTRMatrix;
                }

                // Matrices are transposed before Decompose, as elsewhere in this method, to match
                // the layout System.Numerics decomposes. A failure here throws after earlier bones
                // have already been updated.
                if (!Matrix4x4.Decompose(Matrix4x4.Transpose(boneTRMatrix), out var scale, out var rot, out var pos))
                {
                    throw new Exception("Cannot decompose local bone matrix");
                }
                bone.SetLocalPosition(pos);
                bone.SetLocalRotation(rot);
            }
        }

        /// <summary>
        /// Returns the base vertices plus the weighted offsets of the first blendshape only.
        /// involvedIndices must be sorted ascending for Array.BinarySearch to find its entries;
        /// null or empty means every vertex. The returned array is the internal buffer and is
        /// overwritten by the next call.
        /// </summary>
        public Vector3[] CalculateDeformedVerticesOnCPU(int[] involvedIndices)
        {
            bool useInvolveIndices = involvedIndices != null && involvedIndices.Length > 0;
            
            var blendshape = blendshapes[0];
            int vertexCount = vertices.Length;
            int involvedVertexCount = useInvolveIndices ? involvedIndices.Length : vertexCount;
            int channelCount = blendshape.numberOfChannels;

            // Prepare cache if needed
            if (!IsVertexShapeOffsetCacheReady(vertexCount, involvedVertexCount, channelCount) ||
                !IsInvolvedIndicesCacheMatch(useInvolveIndices ? involvedIndices : null))
            {
                // The cache is rebuilt when the counts or the set of involved indices change.
                PrepareVertexShapeOffsetCache(vertexCount, involvedVertexCount, useInvolveIndices ? involvedIndices : null, channelCount, blendshape);
            }

            // Copy the base mesh
            Array.Copy(vertices, _deformedVertices, vertices.Length);

            // Build the channel weights
            float[] weights = new float[channelCount];
            
            // Deform values are scaled by 0.01, so a channel value of 50 adds half of that
            // channel's full offset and 100 adds all of it.
            for (int ch = 0; ch < channelCount; ch++)
            {
                weights[ch] = 0.01f * blendshape.GetChannelDeformValue(ch);
            }

            // Deform only needed vertices
            Parallel.For(0, vertexCount, i =>
            {
                // Example: with involvedIndices {2, 5, 9}, vertex 5 maps to offset row 1, while
                // vertex 4 gets a negative result and keeps its base position.
                int cachedIndex = useInvolveIndices ? Array.BinarySearch(involvedIndices, i) : i;

                if (cachedIndex < 0) return;

                var channelOffsets = _shapeVertexOffsets[cachedIndex];

                Vector3 morphOffset = Vector3.Zero;

                for (int ch = 0; ch < channelCount; ch++)
                {
                    morphOffset += weights[ch] * channelOffsets[ch];
                }

                // Each iteration writes only its own element, so the parallel loop needs no
                // locking.
                _deformedVertices[i] += morphOffset;
            });

            return _deformedVertices;
        }

        /// <summary>
        /// Only lengths are compared, so changes to shape data that keep the same counts reuse the
        /// cached offsets.
        /// </summary>
        private bool IsVertexShapeOffsetCacheReady(int vertexCount, int involvedVertexCount, int channelCount)
        {
            return _deformedVertices != null &&
                   _shapeVertexOffsets != null &&
                   _deformedVertices.Length == vertexCount &&
                   _shapeVertexOffsets.Length == involvedVertexCount &&
                   _shapeVertexOffsets[0].Length == channelCount;
        }

        /// <summary>
        /// Two nulls match and a null against a non-null does not; otherwise the arrays must be
        /// equal element by element, in order.
        /// </summary>
        private bool IsInvolvedIndicesCacheMatch(int[] involvedIndices)
        {
            if (involvedIndices == null || _cachedInvolvedIndices == null)
                return involvedIndices == _cachedInvolvedIndices;
            return involvedIndices.SequenceEqual(_cachedInvolvedIndices);
        }

        private void PrepareVertexShapeOffsetCache(int vertexCount, int involvedVertexCount, int[] involvedIndices, int channelCount, Blendshape blendshape)
        {
            // Cloning keeps later changes to the caller's array from altering the cached key
            // without being noticed.
            _cachedInvolvedIndices = involvedIndices != null ? (int[])involvedIndices.Clone() : null;
            _deformedVertices = new Vector3[vertexCount];
            _shapeVertexOffsets = new Vector3[involvedVertexCount][];

            // Create offsets arrays PER involved vertex
            for (int i = 0; i < involvedVertexCount; i++)
            {
                _shapeVertexOffsets[i] = new Vector3[channelCount];
                Array.Clear(_shapeVertexOffsets[i], 0, channelCount);
            }

            for (int ch = 0; ch < channelCount; ch++)
            {
                var bsChannel = blendshape.GetChannel(ch);
                // Only each channel's last shape contributes; a channel without one leaves its
                // offsets at zero.
                var shape = bsChannel.GetLastShape();

                if (shape == null) continue;

                for (int diffIndex = 0; diffIndex < shape.numberOfDiffPoints; diffIndex++)
                {
                    int vIndex = shape.GetDiffIndexToVertexIndex(diffIndex);

                    // Diff points on vertices outside the involved set get a negative search
                    // result and are dropped.
                    int cachedIndex = involvedIndices != null ? Array.BinarySearch(involvedIndices, vIndex) : vIndex;

                    if (cachedIndex < 0) continue;

                    _shapeVertexOffsets[cachedIndex][ch] = shape.vertices[diffIndex];
                }
            }
        }

        /// <summary>
        /// Collects the distinct vertex indices used by triangles whose material index appears in
        /// indicies. materialIndices holds one entry per triangle, and triangle i uses
        /// triangles[3i] to triangles[3i+2]. Example: materialIndices {0, 1, 0} with indicies {0}
        /// gathers the vertices of triangles 0 and 2. The result follows HashSet order and is not
        /// sorted.
        /// </summary>
        internal int[] VerticesWithMaterials(int[] indicies)
        {
            var materialVertices = new HashSet<int>();
            var allMaterialIndicies = materialIndices;
            var allTriangles = triangles;
            for (var i = 0; i < allMaterialIndicies.Length; ++i)
            {
                for (var j = 0; j < indicies.Length; ++j)
                {
                    if (allMaterialIndicies[i] == indicies[j])
                    {
                        var triangleAtIndex = i * 3;
                        for (var h = 0; h < 3; ++h)
                        {
                            var vertexIndex = allTriangles[triangleAtIndex + h];
                            materialVertices.Add(vertexIndex);
                        }
                    }
                }
            }
            
            return materialVertices.ToArray();
        }

    }
}
