/*
 * Exposes mesh geometry and skinning data read-only from an original mesh that a subclass supplies
 * through GetOriginalMeshDelegate. OnDeserialize fetches that original and must run before the
 * forwarding getters, which dereference it; setters for forwarded data only log a warning. Alpha,
 * bones and root bone belong to this instance, and the bind-pose snapshot and blendshapes are
 * copied from the original into new objects on first read. When the bone count differs from the
 * original's bind poses, deserialization rebuilds the transforms from the original.
 */
using Entities.Abstractions.Helper;
using Entities.Components.Reference;
using Entities.Exceptions;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;
using System.Numerics;
using System;
using System.Collections.Generic;
using EntityTypes.Animation.Attributes;
namespace Entities.Components
{
    public abstract class ReferenceMeshComponent : MeshBaseComponent, IDeserializerHandler
    {
        // Locally Loaded this thing
        [IgnoreMember] private IMeshComponent originalMesh;
        [IgnoreMember] private readonly ILogger _logger;

        /// <summary>
        /// Called once per OnDeserialize; the returned mesh becomes the source of every forwarded
        /// getter.
        /// </summary>
        protected abstract MeshComponent GetOriginalMeshDelegate();
        /// <summary>
        /// Of these overrides, this class raises only onMeshAlphaChanged, because alpha is the only
        /// property here whose setter stores a value.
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

        /// <summary>
        /// Per-instance alpha, serialized under its own key and starting at 1.
        /// </summary>
        [Key("_referenceMeshComponentAlpha")]
        private Alpha referenceMeshAlpha = new Alpha(1f);
        /// <summary>
        /// Null until the BindPoseSnapshot getter copies the original's snapshot, unless a stored
        /// value was loaded.
        /// </summary>
        [Key("BindPoseSnapshot")] private NodeMatrixPose _bindPoseSnapshot = null;


        public ReferenceMeshComponent()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<ReferenceMeshComponent>();
        }

        // readonly
        [IgnoreMember] public override Vector2[] uv { get => originalMesh.uv; set => _logger.Warning($"Cannot Set ReferenceMeshComponent UV"); }
        [IgnoreMember] public override Vector2[] uv2 { get => originalMesh.uv2; set => _logger.Warning($"Cannot Set ReferenceMeshComponent UV2"); }
        [IgnoreMember] public override Vector2[] uv3 { get => originalMesh.uv3; set => _logger.Warning($"Cannot Set ReferenceMeshComponent UV3"); }
        [IgnoreMember] public override Vector2[] uv4 { get => originalMesh.uv4; set => _logger.Warning($"Cannot Set ReferenceMeshComponent UV4"); }
        [IgnoreMember] public override Vector3[] normals { get => originalMesh.normals; set => _logger.Warning($"Cannot Set ReferenceMeshComponent normals"); }
        [IgnoreMember] public override int[] triangles { get => originalMesh.triangles; set => _logger.Warning($"Cannot Set ReferenceMeshComponent triangles"); }
        [IgnoreMember] public override Dictionary<int, List<int>> mapControlPointToVertices { get => originalMesh.mapControlPointToVertices; }
        [IgnoreMember] public override int[] materialIndices { get => originalMesh.materialIndices; set => _logger.Warning($"Cannot Set ReferenceMeshComponent materialIndices"); }
        [IgnoreMember] public override int[] smoothingGroups { get => originalMesh.smoothingGroups; set => _logger.Warning($"Cannot Set ReferenceMeshComponent smoothingGroups"); }
        [IgnoreMember] public override Vector3[] vertices { get => originalMesh.vertices; set => _logger.Warning($"Cannot Set ReferenceMeshComponent vertices"); }
        [IgnoreMember] public override Color[] colors { get => originalMesh.colors; set => _logger.Warning($"Cannot Set ReferenceMeshComponent colors"); }
        /// <summary>
        /// Raises onMeshAlphaChanged on every assignment, even when the value is unchanged.
        /// </summary>
        [IgnoreMember] public override Alpha alpha { get => referenceMeshAlpha; set { referenceMeshAlpha = value; onMeshAlphaChanged?.Invoke(this, referenceMeshAlpha); } }

        // Skinning
        [IgnoreMember] public override Matrix4x4[] bindPoses { get => originalMesh.bindPoses; set => _logger.Warning("Cannot Set ReferenceMeshComponent bindposes, why would you do that!"); }
        [IgnoreMember]
        public override NodeMatrixPose BindPoseSnapshot
        {
            get
            {
                // Copies only when no snapshot exists yet and the original has one, using the
                // deep-clone constructor; if the original's is null, this returns null and checks
                // again on the next read.
                if (_bindPoseSnapshot == null && originalMesh.BindPoseSnapshot != null)
                    _bindPoseSnapshot = new NodeMatrixPose(originalMesh.BindPoseSnapshot);
                return _bindPoseSnapshot;
            }
            set => _logger.Warning("Cannot Set ReferenceMeshComponent bindposes, why would you do that!");
        }

        [IgnoreMember] public override BoneWeight[] boneWeights { get => originalMesh.boneWeights; set => _logger.Warning($"Cannot Set ReferenceMeshComponent boneweights"); }
        [IgnoreMember] public override BoneWeight1[] boneWeights1 { get => originalMesh.boneWeights1; set => _logger.Warning($"Cannot Set ReferenceMeshComponent boneweights1"); }
        /// <summary>
        /// Bones and root bone return this component's own _bones and _rootBone rather than the
        /// original's.
        /// </summary>
        [IgnoreMember] public override TransformComponent[] bones { get => _bones; set => _logger.Warning($"Cannot Set ReferenceMeshComponent bones"); }
        [IgnoreMember] public override TransformComponent rootBone { get => _rootBone; set => _logger.Warning($"Cannot Set ReferenceMeshComponent rootbone"); }

        [IgnoreMember]
        [DynamicListAnimationTarget("blendshape", "name")]
        [ExposedPropertyList("Blendshapes")]
        public override Blendshape[] blendshapes
		{
			get
			{
				// The first read builds the copy; later reads return that same array.
				if (copiedBlendshape == null)
				{
					CopyOriginalBlendshapes();
				}
			    return copiedBlendshape;
			}
			set => _logger.Warning($"Cannot Set ReferenceMeshComponent blendshapes");
		}

        [IgnoreMember]
        public override bool IsSkinnedMesh => blendshapes?.Length > 0 || (bindPoses?.Length > 0 && (boneWeights?.Length > 0 || boneWeights1?.Length > 0) && bones?.Length > 0);

        [IgnoreMember]
        public override TransformComponent entityTransform => entity?.transform;

        [IgnoreMember]
        public override string FriendlyName => "Reference Mesh";
        [IgnoreMember]
        private Blendshape[] copiedBlendshape = null;

        // This is the deserialize on the mesh in general
        protected virtual Persistence.IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            // The world passed to RecoverTransformsFromOriginal; null unless a subclass overrides
            // it.
            return null;
        }
        public override void OnDeserialize()
        {
            MeshComponent mesh = GetOriginalMeshDelegate();

            // assign this
            originalMesh = mesh;

            // originalMesh is assigned first so any forwarding getter reached from
            // base.OnDeserialize reads the original instead of dereferencing null.
            base.OnDeserialize();

            // Recovery runs only when the original has bind poses and the bone count differs, for
            // example 18 bones against 20 bind poses; a null bindPoses array skips it.
            if (mesh.bindPoses != null  && _bones.Length != mesh.bindPoses.Length)
            {
                try
                {
                    RecoverTransformsFromOriginal(mesh, GetOriginalMeshWorld());
                }
                catch (Exception e)
                {
                    // Any failure is rethrown as IncompatibilityException, keeping the caught
                    // exception as inner.
                    throw new IncompatibilityException("Failed to recover transforms - incompatible data", e);
                }
            }
        }

        /// <summary>
        /// Builds, per original, a new Blendshape with the same name and channel count, and a new
        /// channel per original channel with its name, Shapes and default deform value; a null
        /// original list gives an empty array, so the getter's null check does not copy again.
        /// </summary>
        private void CopyOriginalBlendshapes()
        {
            // Get Original Blendshape
            copiedBlendshape = originalMesh.blendshapes != null
                ? new Blendshape[originalMesh.blendshapes.Length]
                : Array.Empty<Blendshape>();

            for (int i = 0; i < copiedBlendshape.Length; i++)
            {
                Blendshape original = originalMesh.blendshapes[i];
                copiedBlendshape[i] = new Blendshape(original.name, original.numberOfChannels);

                for (int j = 0; j < original.numberOfChannels; j++)
                {
                    BlendshapeChannel channel = original.GetChannel(j);
                    copiedBlendshape[i]
                        .PlaceChannel(new BlendshapeChannel(channel.name, channel.Shapes,
                            channel.defaultDeformValue));
                }
            }
        }
    }
}
