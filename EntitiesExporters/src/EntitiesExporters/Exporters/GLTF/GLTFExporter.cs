/*
 * Builds a glTF model from an entity hierarchy with SharpGLTF and saves it as .gltf or .glb.
 * CreateNodes mirrors the hierarchy into scene nodes, maps each entity guid to its node, and can
 * then add skinned meshes bound to those joint nodes. AnimationBegin allocates keyframe curves for
 * each non-mesh entity, AddFrame samples local positions and rotations into them, and AnimationEnd
 * turns the curves into channels on the mapped nodes. AnimationEnd depends on the map that
 * CreateNodes fills, so the nodes must exist first. When pre-rotations are on, rotations are
 * re-expressed against the rest rotations captured in AnimationBegin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EntitiesExporters.Exporters.GLTF;
using EntitiesExporters.Helper;
using Entities;
using Entities.Components;
using Entities.Exporters;
using Entities.Persistence;
using EntityTypes;
using EntityTypes.Animation;
using EntityMathematics.Extensions;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using Newtonsoft.Json.Linq;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;

namespace EntitiesExporters.Exporters.GLTF
{
	public partial class GLTFExporter : ExporterBase
	{
		#region Private

		/// <summary>
		/// Chooses both the file extension and whether SaveToFile writes GLB or glTF.
		/// </summary>
		private readonly bool _isBinary;

		private readonly ModelRoot _model;
		private readonly Scene _scene;
		private Animation _animation;

		/// <summary>
		/// Maps every entity guid, including the root's, to its node; CreateMesh looks up bones
		/// here and AnimationEnd looks up animated entities.
		/// </summary>
		private readonly Dictionary<Guid, Node> _mapEntityToNode;
		private readonly Dictionary<Entity, TransformKeyframes> _transforms;
		private bool _usePreRotations;
		/// <summary>
		/// For each guid, holds the rest-pose transform.rotation and its inverse; this is filled
		/// only when pre-rotations are on.
		/// </summary>
		private Dictionary<Guid, (Quaternion, Quaternion)> _modelRestRotations;
		
		#endregion

		public GLTFExporter(Serilog.ILogger logger, bool isBinary) : base(logger)
		{
			_isBinary = isBinary;
			_model = ModelRoot.CreateModel();
			_scene = _model.UseScene("Scene");
			_mapEntityToNode = new Dictionary<Guid, Node>();
			_transforms = new Dictionary<Entity, TransformKeyframes>();
			_modelRestRotations = new Dictionary<Guid, (Quaternion, Quaternion)>();
		}

		protected override void InitializeExport(World world)
		{
			base.InitializeExport(world);

			// Read once per export; AnimationBegin and AddFrame branch on it.
			_usePreRotations = ExportOptionsHelper.UsePreRotations(ExportTask.Options);
		}
		
		protected override void CreateNodes(Entity rootEntity, string namespaceName)
		{
			var humanoid = rootEntity.GetComponent<HumanoidComponent>();

			// Create base skeleton without meshes
			var rootNode = _scene.CreateNode(rootEntity.name);
			// Clearing first lets the exporter take another root, because Dictionary.Add throws on
			// a guid that is already present.
			_mapEntityToNode.Clear();
			_mapEntityToNode.Add(rootEntity.guid, rootNode);

			// All joint nodes are created before any mesh, because CreateMesh finds bone nodes by
			// guid in the map.
			for (var i = 0; i < rootEntity.childCount; i++)
				CreateNode(rootEntity.children[i], rootNode, humanoid, namespaceName);

			if (ExportTask.Options.ExportMesh)
			{
				for (var i = 0; i < rootEntity.childCount; i++)
					CreateNodeMeshes(rootEntity.children[i], namespaceName);
			}
		}

		private void CreateNode(Entity entity, Node parentNode, HumanoidComponent humanoid, string namespaceName)
		{
			var node = parentNode.CreateNode(entity.name);
			// Entities that carry a mesh keep the node's default transform; only the other
			// entities copy their local scale, rotation and position.
			if (entity.GetComponentWithInterface<MeshBaseComponent>() == null)
			{
				// Fill up regular joints
				node.LocalTransform =
					new SharpGLTF.Transforms.AffineTransform(entity.transform.localScale,
						entity.transform.localRotation, entity.transform.localPosition);
			}

			_mapEntityToNode.Add(entity.guid, node);
			for (var i = 0; i < entity.childCount; i++)
				CreateNode(entity.children[i], node, humanoid, namespaceName);
		}

		#region meshes
		
		private void CreateNodeMeshes(Entity entity, string namespaceName)
		{
			// The indexer throws if CreateNode did not map this entity.
			var node = _mapEntityToNode[entity.guid];

			var skinnedMeshRenderer = entity.GetComponentWithInterface<MeshBaseComponent>();
			if (skinnedMeshRenderer != null)
				CreateMesh(entity, node);
			
			for (var i = 0; i < entity.childCount; i++)
				CreateNodeMeshes(entity.children[i], namespaceName);
		}
		
		private void CreateMesh(Entity entity, Node node)
		{
			var skinnedMesh = entity.GetComponentWithInterface<MeshBaseComponent>();

			// https://github.com/vpenades/SharpGLTF/wiki/Mesh-Construction#constructing-morph-targets
			var meshBuilder = new MeshBuilder<VertexPosition, VertexColor1, VertexJoints4>(skinnedMesh.Name);
			meshBuilder.VertexPreprocessor.SetValidationPreprocessors();
			// One primitive with a default material; 3 vertices per primitive makes it a triangle
			// list.
			var prim = meshBuilder.UsePrimitive(new MaterialBuilder("Default"), 3);

			// Each vertex is white and keeps only its first bone influence (indices[0] with
			// weights[0]) from boneWeights1, so it follows a single joint.
			var vertexBuilders = new VertexBuilder<VertexPosition, VertexColor1, VertexJoints4>[skinnedMesh.vertices.Length];
			for (var i = 0; i < skinnedMesh.vertices.Length; i++)
				vertexBuilders[i] = new VertexBuilder<VertexPosition, VertexColor1, VertexJoints4>(
					skinnedMesh.vertices[i],
					Vector4.One,
					(skinnedMesh.boneWeights1[i].indices[0], skinnedMesh.boneWeights1[i].weights[0]));

			// Triangles come as index triples; for example [0,1,2,2,1,3] adds the faces (0,1,2)
			// and (2,1,3).
			for (var i = 0; i < skinnedMesh.triangles.Length; i += 3)
				prim.AddTriangle(vertexBuilders[skinnedMesh.triangles[i]],
					vertexBuilders[skinnedMesh.triangles[i + 1]],
					vertexBuilders[skinnedMesh.triangles[i + 2]]);

			// add GLTF.Skin, using fluent style
			var skin = node.LogicalParent.CreateSkin();

			// skin joints.
			var joints = new (Node, Matrix4x4)[skinnedMesh.bones.Length];
			// Joint i pairs bones[i] with bindPoses[i], so the order matches the bone indices
			// stored in the vertices.
			for (var i = 0; i < skinnedMesh.bones.Length; i++)
			{
				joints[i].Item1 = _mapEntityToNode[skinnedMesh.bones[i].entity.guid];
				// Matrix cecessary as coordinate systems are different.
				joints[i].Item2 = Matrix4x4.Transpose(skinnedMesh.bindPoses[i]);
			}

			// If we use more than one blendshape, all the others are added to the mesh, which lets the mesh get really big really fast.
			bool useBlendShape = (skinnedMesh.blendshapes?.Length > 0) && (skinnedMesh.blendshapes[0].numberOfChannels > 0);

			// process blendshapes if any.
			if (useBlendShape)
			{
				// Only the first blendshape set is read; each channel index becomes its morph
				// target index, and only the channel's first shape is used.
				for (var channelIndex = 0; channelIndex < skinnedMesh.blendshapes[0].numberOfChannels; channelIndex++)
				{
					var channel = skinnedMesh.blendshapes[0].GetChannel(channelIndex);

					if (channel.numberOfShapes > 0)
					{
						var morphTargetBuilder = meshBuilder.UseMorphTarget(channelIndex);

						for (var pointIndex = 0; pointIndex < channel.Shapes[0].numberOfDiffPoints; ++pointIndex)
						{
							// A shape holds deltas only for changed points; this maps point i to
							// its mesh vertex, and the delta is keyed by that vertex's base
							// position.
							var blendshapeIndex = channel.Shapes[0].GetDiffIndexToVertexIndex(pointIndex);
							morphTargetBuilder.SetVertexDelta(skinnedMesh.vertices[blendshapeIndex],
								channel.Shapes[0].vertices[pointIndex]);
						}
					}
				}
			}

			// bind to skeleton
			skin.BindJoints(joints);

			// Create and add a GLTF.Mesh to the GLTF.Node
			node.Mesh = _model.CreateMeshes(meshBuilder).First();
			
			// The node now carries both the mesh and the skin that binds it to the joint nodes.
			node.Skin = skin;
		}
		#endregion
		protected override void AddFrame(Entity rootEntity, double time, int frameIndex)
		{
			// On the first frame the reference pose is applied again before sampling, if it is
			// requested and the root has a humanoid.
			if (frameIndex == 0)
			{
				if (ExportTask.Options.ExportReferencePose)
				{
					var humanoid = rootEntity.GetComponent<HumanoidComponent>();
					if (humanoid != null)
						PutSkeletonInATargetPose(humanoid, ExportTask.Options.ReferencePose);
				}
			}

			foreach (var pair in _transforms)
			{
				// Translation curves exist only where AllocateKeyframesRecursive asked for
				// position; times are scaled by 0.001, so a time of 1500 becomes a key at 1.5.
				if (pair.Value.Translation != null)
					pair.Value.Translation.Add((float)(time * 0.001), pair.Key.transform.localPosition);

				var transformedRotation = pair.Key.transform.localRotation;
				// The result is parentRest * inverse(parent rotation) * child modelRotation *
				// inverse(childRest); when each term equals its rest value, the product is
				// identity.
				if (_usePreRotations)
				{
					var childTransform = pair.Key;
					// The root gets no parent term; every parent must be in _modelRestRotations or
					// the lookup throws.
					var parentTransform = pair.Key != rootEntity ? pair.Key.parent : null;
					if (parentTransform != null)
					{
						var invParentRestRotation = parentTransform.transform.rotation.Invert();
						transformedRotation = _modelRestRotations[parentTransform.guid].Item1 * invParentRestRotation *
						                      childTransform.transform.modelRotation *
						                      _modelRestRotations[childTransform.guid].Item2;
					}
					else
					{
						transformedRotation = childTransform.transform.modelRotation *
						                      _modelRestRotations[childTransform.guid].Item2;
					}

				}
				if (pair.Value.Rotation != null)
					pair.Value.Rotation.Add((float)(time * 0.001), transformedRotation);
			}
		}

		protected override void AnimationBegin(Entity rootEntity, int numberOfKeys)
		{
			// Each call adds a new animation to the same model under a fixed name.
			_animation = _model.CreateAnimation("Take 001");

			_transforms.Clear();
			
			var humanoid = rootEntity.GetComponent<HumanoidComponent>();
			// The root itself gets no curves; only the hips bone records translation, and with no
			// humanoid the hips are null, so no entity records translation.
			for (var i = 0; i < rootEntity.childCount; i++)
				AllocateKeyframesRecursive(rootEntity.children[i], humanoid?.GetBoneEntity(HumanBodyBone.Hips), numberOfKeys);

			if (_usePreRotations)
			{
				// The rest pose is applied first, so the captured rotations come from that pose;
				// without a humanoid, the current rotations are captured.
				if (humanoid != null)
					PutSkeletonInATargetPose(humanoid, ExportTask.Options.RestPose);
				foreach (var node in _transforms.Keys)
				{
					_modelRestRotations.Add(node.guid, 
						(node.transform.rotation, node.transform.rotation.Invert()));
				}
				// The root is added on its own because it is not in _transforms, yet AddFrame
				// looks it up as a parent.
				_modelRestRotations.Add(rootEntity.guid,
					(rootEntity.transform.rotation, rootEntity.transform.rotation.Invert()));
			}

			if (humanoid != null)
			{
				if (ExportTask.Options.ExportReferencePose)
				{
					// The reference pose is then recorded as a key at time 0.
					PutSkeletonInATargetPose(humanoid, ExportTask.Options.ReferencePose);
					AddFrame(rootEntity, 0, 0);
				}
			}
		}

		private void AllocateKeyframesRecursive(Entity parentNode, Entity hipsNode, int numberOfKeys)
		{
			// Meshes shouldn't have animation
			if (parentNode.GetComponentWithInterface<MeshBaseComponent>() != null)
				return;

			// Position is keyed only on the hips entity.
			var updatePosition = hipsNode == parentNode;
			var transform = new TransformKeyframes(updatePosition);
			_transforms.Add(parentNode, transform);

			for (var i = 0; i < parentNode.childCount; i++)
				AllocateKeyframesRecursive(parentNode.children[i], hipsNode, numberOfKeys);
		}

		protected override void AnimationEnd(Entity rootEntity)
		{
			foreach (var pair in _transforms)
			{
				// Relies on CreateNodes having mapped this entity to a node.
				var node = _mapEntityToNode[pair.Key.guid];
				
				if (pair.Value.Translation != null)
					_animation.CreateTranslationChannel(node, pair.Value.Translation);

				if (pair.Value.Rotation != null)
					_animation.CreateRotationChannel(node, pair.Value.Rotation);
			}
		}

		protected override string GetFileExtension() => (_isBinary) ? ".glb" : ".gltf";

		protected override void SaveToFile(string filePath)
		{
			if (_isBinary)
			{
				// GLB writes a single binary file; the other branch writes glTF JSON.
				_model.SaveGLB(filePath);
			}
			else
			{
				_model.SaveGLTF(filePath);
			}
		}
	}
}
