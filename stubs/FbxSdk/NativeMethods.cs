// Stand-in for the native FBX SDK binding the exporter calls (CloneAnimator_* and the Expose*
// calls it makes). The calls work on the in-memory scene of FbxStandInScene; Export writes that
// scene as this stand-in's own JSON file with the .fbx extension, not as a real FBX file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace EntitiesExporters.FbxSdkWrapper
{
    public class NativeMethods
    {
        protected NativeMethods()
        {
        }

        private protected static FbxStandInScene SceneOf(IntPtr handle)
            => FbxStandInHandles.Get<FbxStandInScene>(handle) ?? FbxStandInHandles.Get<FbxStandInExporter>(handle)?.Scene;

        private protected static IntPtr Handle(object target, IntPtr relatedHandle)
            => FbxStandInHandles.Of(target, FbxStandInHandles.OwnerOf(relatedHandle));

        private protected static void CopyText(string text, StringBuilder buffer, int capacity)
        {
            buffer.Clear();
            buffer.Append(text.Length < capacity ? text : text.Substring(0, Math.Max(0, capacity - 1)));
        }

        private static FbxStandInNode NodeOf(IntPtr instance, ulong nodeId) => SceneOf(instance)?.FindNode(nodeId);

        private static FbxStandInElement ElementFrom(FbxLayerElement_EMappingMode mapping, FbxLayerElement_EReferenceMode reference,
            int stride, int count, double[] values, int[] indices)
        {
            var element = new FbxStandInElement { Mapping = (int)mapping, Reference = (int)reference, Stride = stride };
            element.Direct.AddRange(values.Take(count * stride));
            if (indices != null) element.Index.AddRange(indices);
            return element;
        }

        #region exporter instance

        /// <summary>
        /// Creates the exporter with an empty scene holding stackCount animation stacks of
        /// layerCount layers each; keys go to the first layer of the first stack, named takeName.
        /// </summary>
        public static IntPtr CloneAnimator_New(double frameRate, int stackCount, int layerCount, string takeName)
        {
            FbxStandInScene scene = FbxStandInScene.CreateEmpty(true);
            scene.FrameRate = frameRate;
            for (int s = 0; s < stackCount; s++)
            {
                var stack = new FbxStandInStack { Name = s == 0 ? takeName : $"{takeName}{s}" };
                for (int l = 0; l < layerCount; l++) stack.Layers.Add(new FbxStandInAnimLayer { Name = l == 0 ? "BaseLayer" : $"Layer{l}" });
                scene.Stacks.Add(stack);
            }
            return FbxStandInHandles.Of(new FbxStandInExporter { Scene = scene, FrameRate = frameRate }, scene);
        }

        public static IntPtr CloneAnimator_GetExposeScenePtr(IntPtr instance, bool redirectStdHandles)
        {
            FbxStandInScene scene = SceneOf(instance);
            scene.RedirectStdHandles = redirectStdHandles;
            return FbxStandInHandles.Of(scene, scene);
        }

        public static void CloneAnimator_Destroy(IntPtr instance)
        {
            FbxStandInScene scene = SceneOf(instance);
            if (scene != null) FbxStandInHandles.Release(scene);
        }

        /// <summary>
        /// Adds a node under parentNodeId (0 is the scene root) and returns its id. The name gets
        /// the namespace as a "namespace:" prefix. Node type 2 (a humanoid bone) becomes a
        /// skeleton limb node.
        /// </summary>
        public static ulong CloneAnimator_SetNode(IntPtr instance, ulong parentNodeId, string name, string namespaceName, int hash, int nodeType)
        {
            string fullName = string.IsNullOrEmpty(namespaceName) ? name : $"{namespaceName}:{name}";
            FbxStandInNode node = SceneOf(instance).AddNode(parentNodeId, fullName, nodeType);
            if (nodeType == 2) node.SkeletonType = (int)FbxSkeleton_EType.eLimbNode;
            return node.Id;
        }

        public static void CloneAnimator_SetNodeTransform(IntPtr instance, ulong nodeId, double[] position, double[] rotation, double[] scale)
        {
            FbxStandInNode node = NodeOf(instance, nodeId);
            if (node == null) return;
            node.Translation = (double[])position.Clone();
            node.Rotation = (double[])rotation.Clone();
            node.Scaling = (double[])scale.Clone();
        }

        /// <summary>
        /// Sets the quaternion as the node's pre-rotation with the given rotation order, or clears
        /// the pre-rotation when the order is -1.
        /// </summary>
        public static void CloneAnimator_SetNodeDOF(IntPtr instance, ulong nodeId, int rotationOrder, double[] preRotation)
        {
            FbxStandInNode node = NodeOf(instance, nodeId);
            if (node == null) return;
            node.SourcePivot.RotationActive = rotationOrder >= 0;
            node.SourcePivot.RotationOrder = Math.Max(0, rotationOrder);
            node.SourcePivot.PreRotation = rotationOrder >= 0 ? (double[])preRotation.Clone() : new double[] { 0, 0, 0, 1 };
        }

        public static void CloneAnimator_SetSkeletonAtNode(IntPtr instance, ulong nodeId, FbxSkeleton_EType skeletonType, float size)
        {
            FbxStandInNode node = NodeOf(instance, nodeId);
            if (node == null) return;
            node.SkeletonType = (int)skeletonType;
            if (skeletonType == FbxSkeleton_EType.eLimb) node.SkeletonLength = size;
            else node.SkeletonSize = size;
        }

        #endregion

        #region keys

        /// <summary>
        /// Opens key recording on a node, reserving room for the given numbers of translation,
        /// rotation and scaling keys; keys already recorded stay.
        /// </summary>
        public static void CloneAnimator_AddKeyBegin(IntPtr instance, ulong nodeId, int translationKeys, int rotationKeys, int scaleKeys)
        {
            FbxStandInNode node = NodeOf(instance, nodeId);
            if (node != null) node.Keys.Capacity = Math.Max(node.Keys.Capacity, node.Keys.Count + Math.Max(translationKeys, Math.Max(rotationKeys, scaleKeys)));
        }

        /// <summary>
        /// Adds a key at a time in milliseconds for the channels flagged; the rotation is a
        /// quaternion, or XYZ Euler degrees when eulerRotation is set.
        /// </summary>
        public static void CloneAnimator_AddKey(IntPtr instance, ulong nodeId, double timeMs, double[] position, double[] rotation, double[] scale,
            int interpolation, bool keyTranslation, bool keyRotation, bool keyScale, bool eulerRotation)
        {
            FbxStandInNode node = NodeOf(instance, nodeId);
            if (node == null) return;
            double[] quaternion = rotation;
            if (keyRotation && eulerRotation)
            {
                Vector3 e = FbxStandInMath.ToVector3(rotation) * (MathF.PI / 180f);
                quaternion = FbxStandInMath.ToArray(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, e.Z)
                    * Quaternion.CreateFromAxisAngle(Vector3.UnitY, e.Y) * Quaternion.CreateFromAxisAngle(Vector3.UnitX, e.X));
            }
            node.PutKey(new FbxStandInKey
            {
                TimeMs = timeMs,
                T = keyTranslation ? (double[])position.Clone() : null,
                R = keyRotation ? (double[])quaternion.Clone() : null,
                S = keyScale ? (double[])scale.Clone() : null,
                Interpolation = interpolation
            });
        }

        /// <summary>
        /// Sets the key of one frame; a null array leaves that channel without a key.
        /// </summary>
        public static void CloneAnimator_SetKey(IntPtr instance, ulong nodeId, int frameIndex, double timeMs, double[] position, double[] rotation,
            double[] scale, int interpolation)
        {
            NodeOf(instance, nodeId)?.PutKey(new FbxStandInKey
            {
                TimeMs = timeMs,
                T = (double[])position?.Clone(),
                R = (double[])rotation?.Clone(),
                S = (double[])scale?.Clone(),
                Interpolation = interpolation
            });
        }

        public static void CloneAnimator_AddKeyEnd(IntPtr instance, ulong nodeId)
        {
            FbxStandInNode node = NodeOf(instance, nodeId);
            node?.Keys.TrimExcess();
        }

        /// <summary>
        /// Adds a key (time in milliseconds, deform percent) to a blend shape channel's curve.
        /// </summary>
        public static void CloneAnimator_AddBlendAnimation(IntPtr instance, ulong nodeId, string channelName, int blendShapeIndex, float timeMs, float deformPercent)
        {
            FbxStandInNode node = NodeOf(instance, nodeId);
            if (node == null) return;
            FbxStandInBlendCurve curve = node.BlendCurves.Find(c => c.BlendShapeIndex == blendShapeIndex && c.Channel == channelName);
            if (curve == null) node.BlendCurves.Add(curve = new FbxStandInBlendCurve { BlendShapeIndex = blendShapeIndex, Channel = channelName });
            // Keys are appended in call order, unsorted, and a repeated time is kept as a second
            // key. An FbxAnimCurve keeps one key per time, in time order, and a key added at an
            // existing time lands on that key.
            curve.Keys.Add(new double[] { timeMs, deformPercent });
        }

        /// <summary>
        /// Gives every node's destination pivot the values of its source pivot, so the animation
        /// reads the same through either; keyReduce then drops keys equal to both neighbours.
        /// </summary>
        public static void CloneAnimator_ConvertPivotAnimation(IntPtr instance, double frameRate, bool keyReduce)
        {
            FbxStandInScene scene = SceneOf(instance);
            scene.FrameRate = frameRate;
            foreach (FbxStandInNode node in scene.Nodes)
            {
                // Here the source pivot is copied and the keys stay as recorded; key reduction
                // removes only keys exactly equal to both neighbours. The FBX SDK's pivot
                // conversion resamples the animation at frameRate so that it reads the same
                // through the destination pivot set.
                node.DestinationPivot = node.SourcePivot.Copy();
                if (!keyReduce) continue;
                static bool Same(double[] a, double[] b) => a == null ? b == null : b != null && a.SequenceEqual(b);
                static bool SameKey(FbxStandInKey a, FbxStandInKey b) => Same(a.T, b.T) && Same(a.R, b.R) && Same(a.S, b.S);
                for (int i = node.Keys.Count - 2; i >= 1; i--)
                {
                    if (SameKey(node.Keys[i], node.Keys[i - 1]) && SameKey(node.Keys[i], node.Keys[i + 1])) node.Keys.RemoveAt(i);
                }
                node.CurveCache.Clear();
            }
        }

        /// <summary>
        /// Writes the scene to filePath + ".fbx" in the stand-in's JSON format; the omit flags
        /// leave animation, blend shapes or materials out, embedMedia puts texture files inside.
        /// </summary>
        public static bool CloneAnimator_Export(IntPtr instance, int fileFormat, string filePathWithoutExtension, string fileVersion,
            bool omitAnimation, bool omitShapes, bool omitMaterials, int frameRate, bool embedMedia)
        {
            FbxStandInScene scene = SceneOf(instance);
            scene.FileFormat = fileFormat;
            scene.FileVersion = fileVersion;
            scene.FrameRate = frameRate;
            string filePath = filePathWithoutExtension + ".fbx";
            try
            {
                scene.Write(filePath, omitAnimation, omitShapes, omitMaterials, embedMedia);
                scene.Log($"Exported '{filePath}' ({fileVersion}).");
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                scene.Fail($"Cannot write '{filePath}': {e.Message}");
                return false;
            }
        }

        #endregion

        #region meshes

        /// <summary>
        /// Gives the node a triangle mesh; control points come four numbers each (x, y, z, pad).
        /// </summary>
        public static void CloneAnimator_CreateTriangleMeshAtNode(IntPtr instance, int controlPointCount, double[] controlPoints, int triangleCount,
            int[] triangles, ulong nodeId)
        {
            FbxStandInNode node = NodeOf(instance, nodeId);
            if (node == null) return;
            var mesh = new FbxStandInMesh { ControlPoints = new double[controlPointCount * 3], Triangles = triangles.Take(triangleCount * 3).ToArray() };
            for (int i = 0; i < controlPointCount; i++)
                for (int c = 0; c < 3; c++) mesh.ControlPoints[i * 3 + c] = controlPoints[i * 4 + c];
            node.Mesh = mesh;
        }

        /// <summary>
        /// Normals come four numbers each (x, y, z, pad).
        /// </summary>
        public static void CloneAnimator_AppendNormalsToMeshAtNode(IntPtr instance, ulong nodeId, FbxLayerElement_EMappingMode mappingMode,
            FbxLayerElement_EReferenceMode referenceMode, int count, double[] normals, int[] indices)
        {
            FbxStandInMesh mesh = NodeOf(instance, nodeId)?.Mesh;
            if (mesh != null) mesh.Layer(0).Normals = ElementFrom(mappingMode, referenceMode, 4, count, normals, indices);
        }

        /// <summary>
        /// Adds a UV set; UVs come two numbers each.
        /// </summary>
        public static void CloneAnimator_AppendUVToMeshAtNode(IntPtr instance, ulong nodeId, FbxLayerElement_EMappingMode mappingMode,
            FbxLayerElement_EReferenceMode referenceMode, int count, double[] uvs, int[] indices)
        {
            FbxStandInMesh mesh = NodeOf(instance, nodeId)?.Mesh;
            if (mesh != null) mesh.UvSets.Add(ElementFrom(mappingMode, referenceMode, 2, count, uvs, indices));
        }

        /// <summary>
        /// Adds a skin with one cluster per bone node; weightCounts[i] control point indices and
        /// weights in a row belong to bone i. Without transformLinkMatrices (16 numbers a bone)
        /// the bones' and mesh's current global transforms are the bind matrices.
        /// </summary>
        public static void CloneAnimator_AppendSkinningToMeshAtNode(IntPtr instance, ulong nodeId, int boneCount, ulong[] boneNodeIds,
            double[] transformLinkMatrices, int[] weightCounts, int[] controlPointIndices, double[] weights)
        {
            FbxStandInScene scene = SceneOf(instance);
            FbxStandInNode meshNode = scene.FindNode(nodeId);
            if (meshNode?.Mesh == null) return;
            var skin = new FbxStandInSkin();
            double[] meshMatrix = FbxStandInMath.ToBuffer(scene.GlobalMatrix(meshNode));
            int offset = 0;
            for (int b = 0; b < boneCount; b++)
            {
                FbxStandInNode bone = scene.FindNode(boneNodeIds[b]);
                var cluster = new FbxStandInCluster
                {
                    LinkNodeId = boneNodeIds[b],
                    Indices = controlPointIndices.Skip(offset).Take(weightCounts[b]).ToArray(),
                    Weights = weights.Skip(offset).Take(weightCounts[b]).ToArray(),
                    Transform = (double[])meshMatrix.Clone(),
                    TransformLink = transformLinkMatrices != null
                        ? transformLinkMatrices.Skip(b * 16).Take(16).ToArray()
                        : FbxStandInMath.ToBuffer(bone != null ? scene.GlobalMatrix(bone) : Matrix4x4.Identity)
                };
                offset += weightCounts[b];
                skin.Clusters.Add(cluster);
            }
            meshNode.Mesh.Skin = skin;
        }

        #endregion

        #region poses

        public static int CloneAnimator_CreatePose(IntPtr instance, string name, bool isBindPose)
        {
            FbxStandInScene scene = SceneOf(instance);
            scene.Poses.Add(new FbxStandInPose { Name = name, IsBindPose = isBindPose });
            return scene.Poses.Count - 1;
        }

        public static void CloneAnimator_AddPoseTransform(IntPtr instance, int poseIndex, ulong nodeId, double[] matrix)
        {
            SceneOf(instance).Poses[poseIndex].Nodes.Add(new FbxStandInPoseNode { NodeId = nodeId, Matrix = (double[])matrix.Clone() });
        }

        /// <summary>
        /// Adds a bind pose holding the mesh node and the bones with their current global
        /// transforms.
        /// </summary>
        public static void CloneAnimator_CreateBindPoseForMesh(IntPtr instance, ulong meshNodeId, int boneCount, ulong[] boneNodeIds)
        {
            FbxStandInScene scene = SceneOf(instance);
            FbxStandInNode meshNode = scene.FindNode(meshNodeId);
            if (meshNode == null) return;
            var pose = new FbxStandInPose { Name = meshNode.Name, IsBindPose = true };
            foreach (ulong id in new[] { meshNodeId }.Concat(boneNodeIds.Take(boneCount)))
            {
                FbxStandInNode node = scene.FindNode(id);
                if (node != null) pose.Nodes.Add(new FbxStandInPoseNode { NodeId = id, Matrix = FbxStandInMath.ToBuffer(scene.GlobalMatrix(node)) });
            }
            scene.Poses.Add(pose);
        }

        #endregion

        #region scene, nodes and log

        public static int ExposeScene_GetOutputFileBufferSize(IntPtr scene) => SceneOf(scene)?.Output.Length ?? 0;

        /// <summary>
        /// Hands out the redirected output and empties it.
        /// </summary>
        public static void ExposeScene_CopyOutputFileToBuffer(IntPtr scene, StringBuilder buffer, int size)
        {
            FbxStandInScene standIn = SceneOf(scene);
            if (standIn == null) return;
            CopyText(standIn.Output.ToString(), buffer, size + 1);
            standIn.Output.Clear();
        }

        public static IntPtr ExposeScene_FindNodeWithId(IntPtr scene, ulong nodeId)
            => FbxStandInHandles.Of(SceneOf(scene)?.FindNode(nodeId), SceneOf(scene));

        public static void ExposeScene_RemoveNode(IntPtr scene, ulong nodeId) => SceneOf(scene)?.RemoveNode(nodeId);

        public static IntPtr ExposeNode_GetMesh(IntPtr node) => Handle(FbxStandInHandles.Get<FbxStandInNode>(node)?.Mesh, node);

        public static void ExposeNode_AddMaterial(IntPtr node, IntPtr material)
        {
            FbxStandInNode standInNode = FbxStandInHandles.Get<FbxStandInNode>(node);
            FbxStandInMaterial standInMaterial = FbxStandInHandles.Get<FbxStandInMaterial>(material);
            if (standInNode == null || standInMaterial == null) return;
            FbxStandInScene scene = FbxStandInHandles.OwnerOf(node);
            int index = scene.Materials.IndexOf(standInMaterial);
            if (index < 0)
            {
                scene.Materials.Add(standInMaterial);
                index = scene.Materials.Count - 1;
            }
            standInNode.MaterialIndices.Add(index);
        }

        public static void SetShadingMode(IntPtr node, FbxNode_EShadingMode shadingMode)
        {
            FbxStandInNode standInNode = FbxStandInHandles.Get<FbxStandInNode>(node);
            if (standInNode != null) standInNode.ShadingMode = (int)shadingMode;
        }

        public static IntPtr ExposeMesh_GetLayerAt(IntPtr mesh, int index)
        {
            FbxStandInMesh standInMesh = FbxStandInHandles.Get<FbxStandInMesh>(mesh);
            // Missing layers are created up to the index, so any index of 0 or more gives a layer.
            // FbxLayerContainer::GetLayer gives null for an index past the last layer until one is
            // created.
            return standInMesh == null || index < 0 ? IntPtr.Zero : Handle(standInMesh.Layer(index), mesh);
        }

        #endregion

        #region mesh materials

        public static IntPtr ExposeMesh_NewLayerElementMaterial(IntPtr mesh, string name)
            => FbxStandInHandles.Get<FbxStandInMesh>(mesh) == null ? IntPtr.Zero : Handle(new FbxStandInElement { Name = name, Stride = 1 }, mesh);

        public static void ExposeElementMaterial_SetMappingMode(IntPtr element, FbxLayerElement_EMappingMode mappingMode)
        {
            FbxStandInElement standInElement = FbxStandInHandles.Get<FbxStandInElement>(element);
            if (standInElement != null) standInElement.Mapping = (int)mappingMode;
        }

        public static void ExposeElementMaterial_SetReferenceMode(IntPtr element, FbxLayerElement_EReferenceMode referenceMode)
        {
            FbxStandInElement standInElement = FbxStandInHandles.Get<FbxStandInElement>(element);
            if (standInElement != null) standInElement.Reference = (int)referenceMode;
        }

        public static void ExposeElementMaterial_AddToIndexArray(IntPtr element, int materialIndex)
            => FbxStandInHandles.Get<FbxStandInElement>(element)?.Index.Add(materialIndex);

        public static void ExposeLayer_SetMaterials(IntPtr layer, IntPtr element)
        {
            FbxStandInLayer standInLayer = FbxStandInHandles.Get<FbxStandInLayer>(layer);
            if (standInLayer != null) standInLayer.Materials = FbxStandInHandles.Get<FbxStandInElement>(element);
        }

        #endregion

        #region materials and textures

        private static IntPtr NewMaterial(IntPtr scene, string name, bool isPhong)
        {
            FbxStandInScene standInScene = SceneOf(scene);
            return standInScene == null ? IntPtr.Zero : FbxStandInHandles.Of(new FbxStandInMaterial { Name = name, IsPhong = isPhong }, standInScene);
        }

        private static void SetMaterial(IntPtr material, Action<FbxStandInMaterial> set)
        {
            FbxStandInMaterial standInMaterial = FbxStandInHandles.Get<FbxStandInMaterial>(material);
            if (standInMaterial != null) set(standInMaterial);
        }

        public static IntPtr ExposeSurfaceMaterialLambert_New(IntPtr scene, string name) => NewMaterial(scene, name, false);
        public static void ExposeSurfaceMaterialLambert_SetAmbient(IntPtr material, float[] color) => SetMaterial(material, m => m.Ambient = (float[])color.Clone());
        public static void ExposeSurfaceMaterialLambert_SetDiffuse(IntPtr material, float[] color) => SetMaterial(material, m => m.Diffuse = (float[])color.Clone());
        public static void ExposeSurfaceMaterialLambert_SetEmissive(IntPtr material, float[] color) => SetMaterial(material, m => m.Emissive = (float[])color.Clone());
        public static void ExposeSurfaceMaterialLambert_SetTransparencyFactor(IntPtr material, double factor) => SetMaterial(material, m => m.TransparencyFactor = (float)factor);

        public static IntPtr ExposeSurfaceMaterialPhong_New(IntPtr scene, string name) => NewMaterial(scene, name, true);
        public static void ExposeSurfaceMaterialPhong_SetAmbient(IntPtr material, float[] color) => SetMaterial(material, m => m.Ambient = (float[])color.Clone());
        public static void ExposeSurfaceMaterialPhong_SetDiffuse(IntPtr material, float[] color) => SetMaterial(material, m => m.Diffuse = (float[])color.Clone());
        public static void ExposeSurfaceMaterialPhong_SetEmissive(IntPtr material, float[] color) => SetMaterial(material, m => m.Emissive = (float[])color.Clone());
        public static void ExposeSurfaceMaterialPhong_SetSpecular(IntPtr material, float[] color) => SetMaterial(material, m => m.Specular = (float[])color.Clone());
        public static void ExposeSurfaceMaterialPhong_SetReflection(IntPtr material, float[] color) => SetMaterial(material, m => m.Reflection = (float[])color.Clone());
        public static void ExposeSurfaceMaterialPhong_SetTransparencyFactor(IntPtr material, double factor) => SetMaterial(material, m => m.TransparencyFactor = (float)factor);
        public static void ExposeSurfaceMaterialPhong_SetShininess(IntPtr material, double shininess) => SetMaterial(material, m => m.Shininess = (float)shininess);
        public static void ExposeSurfaceMaterialPhong_SetSpecularFactor(IntPtr material, double factor) => SetMaterial(material, m => m.SpecularFactor = (float)factor);
        public static void ExposeSurfaceMaterialPhong_SetReflectionFactor(IntPtr material, double factor) => SetMaterial(material, m => m.ReflectionFactor = (float)factor);

        public static IntPtr ExposeFbxFileTexture_New(IntPtr scene, string name)
        {
            FbxStandInScene standInScene = SceneOf(scene);
            return standInScene == null ? IntPtr.Zero : FbxStandInHandles.Of(new FbxStandInTexture { Name = name }, standInScene);
        }

        private static void SetTexture(IntPtr texture, Action<FbxStandInTexture> set)
        {
            FbxStandInTexture standInTexture = FbxStandInHandles.Get<FbxStandInTexture>(texture);
            if (standInTexture != null) set(standInTexture);
        }

        public static void ExposeFbxFileTexture_SetFileName(IntPtr texture, string fileName) => SetTexture(texture, t => t.FileName = fileName);
        public static void ExposeFbxFileTexture_SetTextureUse(IntPtr texture, FbxTexture_ETextureUse use) => SetTexture(texture, t => t.TextureUse = (int)use);
        public static void ExposeFbxFileTexture_SetMappingType(IntPtr texture, FbxTexture_EMappingType mappingType) => SetTexture(texture, t => t.MappingType = (int)mappingType);
        public static void ExposeFbxFileTexture_SetMaterialUse(IntPtr texture, FbxFileTexture_EMaterialUse use) => SetTexture(texture, t => t.MaterialUse = (int)use);
        public static void ExposeFbxFileTexture_SetSwapUV(IntPtr texture, bool swapUV) => SetTexture(texture, t => t.SwapUV = swapUV);
        public static void ExposeFbxFileTexture_SetTranslation(IntPtr texture, float[] translation) => SetTexture(texture, t => t.Translation = (float[])translation.Clone());
        public static void ExposeFbxFileTexture_SetScale(IntPtr texture, float[] scale) => SetTexture(texture, t => t.Scale = (float[])scale.Clone());
        public static void ExposeFbxFileTexture_SetRotation(IntPtr texture, float[] rotation) => SetTexture(texture, t => t.Rotation = (float[])rotation.Clone());

        /// <summary>
        /// Connects a texture to the material property of the slot; the shading flags say which
        /// material kind the caller created.
        /// </summary>
        private static void ConnectTexture(IntPtr material, IntPtr texture, string propertyName)
        {
            FbxStandInMaterial standInMaterial = FbxStandInHandles.Get<FbxStandInMaterial>(material);
            FbxStandInTexture standInTexture = FbxStandInHandles.Get<FbxStandInTexture>(texture);
            if (standInMaterial != null && standInTexture != null) standInMaterial.Property(propertyName).Textures.Add(standInTexture);
        }

        public static void ExposeSurfMat_SetBaseTexture(IntPtr material, IntPtr texture, bool isPhong, bool isLambert)
            => ConnectTexture(material, texture, "DiffuseColor");

        public static void ExposeSurfMat_SetEmissiveTexture(IntPtr material, IntPtr texture, bool isPhong, bool isLambert)
            => ConnectTexture(material, texture, "EmissiveColor");

        public static void ExposeSurfMat_SetNormalTexture(IntPtr material, IntPtr texture, bool isPhong, bool isLambert)
            => ConnectTexture(material, texture, "NormalMap");

        /// <summary>
        /// A Lambert material has no specular property, so the texture goes nowhere there.
        /// </summary>
        public static void ExposeSurfMat_SetSpecularTexture(IntPtr material, IntPtr texture, bool isPhong, bool isLambert)
        {
            if (isPhong) ConnectTexture(material, texture, "SpecularColor");
        }

        #endregion

        #region blend shapes

        private static IntPtr NewInScene(IntPtr scene, object target)
        {
            FbxStandInScene standInScene = SceneOf(scene);
            return standInScene == null ? IntPtr.Zero : FbxStandInHandles.Of(target, standInScene);
        }

        public static IntPtr ExposeScene_CreateBlendShape(IntPtr scene, string name) => NewInScene(scene, new FbxStandInBlendShape { Name = name });
        public static IntPtr ExposeScene_CreateBlendshapeChannel(IntPtr scene, string name) => NewInScene(scene, new FbxStandInChannel { Name = name });
        public static IntPtr ExposeScene_CreateShape(IntPtr scene, string name) => NewInScene(scene, new FbxStandInShape { Name = name });

        public static void ExposeShape_InitControlPoints(IntPtr shape, int count)
        {
            FbxStandInShape standInShape = FbxStandInHandles.Get<FbxStandInShape>(shape);
            if (standInShape != null) standInShape.ControlPoints = new double[count * 3];
        }

        /// <summary>
        /// Points come four numbers each (x, y, z, pad). Without indices they fill control points
        /// from firstControlPoint on; with indices point i goes to control point indices[i].
        /// </summary>
        public static void ExposeShape_SetControlPointBuffer(IntPtr shape, double[] points, int firstControlPoint, int[] indices)
        {
            FbxStandInShape standInShape = FbxStandInHandles.Get<FbxStandInShape>(shape);
            if (standInShape == null) return;
            int count = indices?.Length ?? points.Length / 4;
            for (int i = 0; i < count; i++)
            {
                int target = indices != null ? indices[i] : firstControlPoint + i;
                if (target < 0 || target >= standInShape.ControlPoints.Length / 3) continue;
                for (int c = 0; c < 3; c++) standInShape.ControlPoints[target * 3 + c] = points[i * 4 + c];
            }
        }

        public static IntPtr ExposeShape_CreateElementNormal(IntPtr shape)
        {
            FbxStandInShape standInShape = FbxStandInHandles.Get<FbxStandInShape>(shape);
            if (standInShape == null) return IntPtr.Zero;
            if (standInShape.Layers.Count == 0) standInShape.Layers.Add(new FbxStandInLayer());
            standInShape.Layers[0].Normals = new FbxStandInElement { Stride = 4 };
            return Handle(standInShape.Layers[0].Normals, shape);
        }

        public static void ExposeLayerElementNormal_SetMappingMode(IntPtr element, int mappingMode)
        {
            FbxStandInElement standInElement = FbxStandInHandles.Get<FbxStandInElement>(element);
            if (standInElement != null) standInElement.Mapping = mappingMode;
        }

        public static void ExposeLayerElementNormal_SetReferenceMode(IntPtr element, int referenceMode)
        {
            FbxStandInElement standInElement = FbxStandInHandles.Get<FbxStandInElement>(element);
            if (standInElement != null) standInElement.Reference = referenceMode;
        }

        /// <summary>
        /// Normals come four numbers each (x, y, z, pad), read from the offset-th normal on.
        /// </summary>
        public static void ExposeLayerElementNormal_CopyFromBuffer(IntPtr element, int count, double[] normals, int offset, int[] indices)
        {
            FbxStandInElement standInElement = FbxStandInHandles.Get<FbxStandInElement>(element);
            if (standInElement == null) return;
            standInElement.Direct.Clear();
            standInElement.Direct.AddRange(normals.Skip(offset * 4).Take(count * 4));
            standInElement.Index.Clear();
            if (indices != null) standInElement.Index.AddRange(indices);
        }

        /// <summary>
        /// Adds a target shape reached in full at the given deform percent; returns false when
        /// the shape is already a target of the channel.
        /// </summary>
        public static bool ExposeBlendshapeChannel_AddTargetShape(IntPtr channel, IntPtr shape, double fullDeformPercent, bool replaceLast)
        {
            FbxStandInChannel standInChannel = FbxStandInHandles.Get<FbxStandInChannel>(channel);
            FbxStandInShape standInShape = FbxStandInHandles.Get<FbxStandInShape>(shape);
            if (standInChannel == null || standInShape == null || standInChannel.Shapes.Contains(standInShape)) return false;
            if (replaceLast && standInChannel.Shapes.Count > 0)
            {
                standInChannel.Shapes.RemoveAt(standInChannel.Shapes.Count - 1);
                standInChannel.FullWeights.RemoveAt(standInChannel.FullWeights.Count - 1);
            }
            standInChannel.Shapes.Add(standInShape);
            standInChannel.FullWeights.Add(fullDeformPercent);
            return true;
        }

        /// <summary>
        /// Keeps the first count target shapes (and their full weights) of the channel.
        /// </summary>
        public static void ExposeBlendshapeChannel_SetWeightsCount(IntPtr channel, int count)
        {
            FbxStandInChannel standInChannel = FbxStandInHandles.Get<FbxStandInChannel>(channel);
            if (standInChannel == null) return;
            while (standInChannel.FullWeights.Count > count) standInChannel.FullWeights.RemoveAt(standInChannel.FullWeights.Count - 1);
            while (standInChannel.Shapes.Count > count) standInChannel.Shapes.RemoveAt(standInChannel.Shapes.Count - 1);
            while (standInChannel.FullWeights.Count < count) standInChannel.FullWeights.Add(100.0 * (standInChannel.FullWeights.Count + 1) / count);
        }

        public static void ExposeBlendshapeChannel_SetDeformValue(IntPtr channel, double deformValue)
        {
            FbxStandInChannel standInChannel = FbxStandInHandles.Get<FbxStandInChannel>(channel);
            if (standInChannel != null) standInChannel.DeformValue = deformValue;
        }

        public static bool ExposeBlendshape_AddBlendshapeChannel(IntPtr blendShape, IntPtr channel)
        {
            FbxStandInBlendShape standInBlendShape = FbxStandInHandles.Get<FbxStandInBlendShape>(blendShape);
            FbxStandInChannel standInChannel = FbxStandInHandles.Get<FbxStandInChannel>(channel);
            if (standInBlendShape == null || standInChannel == null || standInBlendShape.Channels.Contains(standInChannel)) return false;
            standInBlendShape.Channels.Add(standInChannel);
            return true;
        }

        public static void ExposeMesh_AddDeformer(IntPtr mesh, IntPtr blendShape)
        {
            FbxStandInMesh standInMesh = FbxStandInHandles.Get<FbxStandInMesh>(mesh);
            FbxStandInBlendShape standInBlendShape = FbxStandInHandles.Get<FbxStandInBlendShape>(blendShape);
            if (standInMesh != null && standInBlendShape != null) standInMesh.BlendShapes.Add(standInBlendShape);
        }

        #endregion
    }
}
