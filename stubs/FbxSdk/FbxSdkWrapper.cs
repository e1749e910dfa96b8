// Stand-in for the native FBX SDK binding the importer calls (its static FbxSdkWrapper helpers,
// enums and NativeMethods). The scenes it loads are the stand-in's own JSON files that Export
// writes, not real FBX files.
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using EntitiesExporters.FbxSdkWrapper;

namespace EntitiesExporters.Importers.FBX
{
    public static class FbxSdkWrapper
    {
        public enum FbxLayerElement_EMappingMode
        {
            eNone = 0,
            eByControlPoint = 1,
            eByPolygonVertex = 2,
            eByPolygon = 3,
            eByEdge = 4,
            eAllSame = 5
        }

        public enum FbxLayerElement_EReferenceMode
        {
            eDirect = 0,
            eIndexToDirect = 2
        }

        public enum FbxSkeleton_EType
        {
            eRoot = 0,
            eLimb = 1,
            eLimbNode = 2,
            eEffector = 3
        }

        public enum EDeformerType
        {
            eSkin = 1,
            eBlendShape = 4
        }

        public enum FbxNode_EPivotSet
        {
            eSourcePivot = 0,
            eDestinationPivot = 1
        }

        public enum FbxAxisSystem_EUpVector
        {
            eYAxis = 2
        }

        public enum FbxAxisSystem_EFrontVector
        {
            eParityOdd = 2
        }

        public enum FbxAxisSystem_ECoordSystem
        {
            eLeftHanded = 1
        }

        public enum FbxCluster_ELinkMode
        {
            eNormalize = 0,
            eAdditive = 1
        }

        public enum FbxEuler_EOrder
        {
            eOrderXYZ = 0,
            eOrderXZY = 1,
            eOrderYZX = 2,
            eOrderYXZ = 3,
            eOrderZXY = 4,
            eOrderZYX = 5
        }

        /// <summary>
        /// Reads a name through a length call and a copy call.
        /// </summary>
        public static string WrapperGetName(IntPtr ptr, Func<IntPtr, int> getNameLength, Action<IntPtr, StringBuilder, int> getName)
        {
            int length = getNameLength(ptr);
            var builder = new StringBuilder(length + 1);
            getName(ptr, builder, builder.Capacity);
            return builder.ToString();
        }

        /// <summary>
        /// The name of the material property a texture is connected to, e.g. "DiffuseColor".
        /// </summary>
        public static string ExposeFbxProperty_GetTextureTypeMarshalled(IntPtr fbxProperty)
            => FbxStandInHandles.Get<FbxStandInProperty>(fbxProperty)?.Name ?? string.Empty;

        public static string ExposeFbxProperty_GetFileTextureFileNameMarshalled(IntPtr fbxProperty, IntPtr textureFile)
            => FbxStandInHandles.Get<FbxStandInTexture>(textureFile)?.FileName ?? string.Empty;

        /// <summary>
        /// The import calls of the binding; the calls the exporter shares come from the base.
        /// </summary>
        public class NativeMethods : EntitiesExporters.FbxSdkWrapper.NativeMethods
        {
            private static T Get<T>(IntPtr handle) where T : class => FbxStandInHandles.Get<T>(handle);
            private static FbxStandInNode Node(IntPtr node) => Get<FbxStandInNode>(node);
            private static FbxStandInMesh Mesh(IntPtr mesh) => Get<FbxStandInMesh>(mesh);
            private static FbxStandInCluster Cluster(IntPtr mesh, int skinIndex, int clusterIndex)
                => skinIndex == 0 ? Mesh(mesh)?.Skin?.Clusters.ElementAtOrDefault(clusterIndex) : null;

            #region scene

            public static IntPtr ExposeScene_LoadFbxFromFile(StringBuilder fileName, bool redirectStdHandles)
            {
                string path = fileName.ToString();
                FbxStandInScene scene;
                if (!File.Exists(path))
                {
                    scene = FbxStandInScene.CreateEmpty(redirectStdHandles);
                    scene.Fail($"File not found: '{path}'");
                }
                else
                {
                    scene = FbxStandInScene.Read(File.ReadAllText(path), path, redirectStdHandles);
                }
                return FbxStandInHandles.Of(scene, scene);
            }

            public static IntPtr ExposeScene_LoadFbxFromBytes(IntPtr data, int length, bool redirectStdHandles)
            {
                var bytes = new byte[length];
                Marshal.Copy(data, bytes, 0, length);
                FbxStandInScene scene = FbxStandInScene.Read(Encoding.UTF8.GetString(bytes), null, redirectStdHandles);
                return FbxStandInHandles.Of(scene, scene);
            }

            public static bool ExposeScene_IsSceneValid(IntPtr scene) => SceneOf(scene)?.Valid ?? false;

            public static void ExposeScene_Destroy(IntPtr scene)
            {
                FbxStandInScene standInScene = SceneOf(scene);
                if (standInScene != null) FbxStandInHandles.Release(standInScene);
            }

            public static int ExposeScene_GetErrorOutputFileBufferSize(IntPtr scene) => SceneOf(scene)?.Errors.Length ?? 0;

            public static void ExposeScene_CopyErrorOutputFileToBuffer(IntPtr scene, StringBuilder buffer, int size)
            {
                FbxStandInScene standInScene = SceneOf(scene);
                if (standInScene == null) return;
                CopyText(standInScene.Errors.ToString(), buffer, size + 1);
                standInScene.Errors.Clear();
            }

            /// <summary>
            /// Stand-in files are always in centimetres, so there is nothing to convert.
            /// </summary>
            public static void ExposeScene_SetUnitScaleToCm(IntPtr scene) => SceneOf(scene)?.Log("Scene units: centimetres.");

            /// <summary>
            /// Every scene gives 1 here, while the FBX SDK reads the scale factor from the system
            /// unit stored in the file, which is 1 only for centimetres.
            /// </summary>
            public static float ExposeScene_GetUnitScalingFactor(IntPtr scene) => 1.0f;

            /// <summary>
            /// This and the two calls below give the same Y-up, odd-parity, left-handed values for
            /// every scene, while the FBX SDK reports the axis system saved in each file's global
            /// settings.
            /// </summary>
            public static int ExposeScene_GetUpVector(IntPtr scene) => (int)FbxAxisSystem_EUpVector.eYAxis;

            public static int ExposeScene_GetFrontVector(IntPtr scene) => (int)FbxAxisSystem_EFrontVector.eParityOdd;

            public static int ExposeScene_GetCoordSystem(IntPtr scene) => (int)FbxAxisSystem_ECoordSystem.eLeftHanded;

            /// <summary>0 is X, 1 is Y, 2 is Z.</summary>
            public static int ExposeScene_GetOriginalUpAxis(IntPtr scene) => 1;

            /// <summary>
            /// Stand-in files are written in the left-handed Y-up system already.
            /// </summary>
            public static void ExposeScene_SetLeftHandAxisSystem(IntPtr scene) => SceneOf(scene)?.Log("Scene axis system: Y up, left-handed.");

            public static IntPtr ExposeScene_GetRootNode(IntPtr scene)
            {
                FbxStandInScene standInScene = SceneOf(scene);
                return standInScene == null ? IntPtr.Zero : FbxStandInHandles.Of(standInScene.Root, standInScene);
            }

            #endregion

            #region nodes

            public static int ExposeNode_GetLengthOfName(IntPtr node) => Node(node)?.Name.Length ?? 0;

            public static void ExposeNode_CopyNameToBuffer(IntPtr node, StringBuilder buffer, int capacity) => CopyText(Node(node)?.Name ?? string.Empty, buffer, capacity);

            public static ulong ExposeNode_GetUniqueID(IntPtr node) => Node(node)?.Id ?? 0;

            public static int ExposeNode_GetChildCount(IntPtr node) => Node(node)?.Children.Count ?? 0;

            public static IntPtr ExposeNode_GetChildAtIndex(IntPtr node, int index)
            {
                FbxStandInNode standInNode = Node(node);
                if (standInNode == null || index < 0 || index >= standInNode.Children.Count) return IntPtr.Zero;
                return Handle(FbxStandInHandles.OwnerOf(node).FindNode(standInNode.Children[index]), node);
            }

            /// <summary>
            /// The static local transform, 16 numbers row by row.
            /// </summary>
            public static void ExposeNode_EvaluateLocalTransform(IntPtr node, double[] buffer)
                => FbxStandInMath.ToBuffer(Node(node)?.EvaluateLocal(null) ?? Matrix4x4.Identity, buffer);

            public static void ExposeNode_EvaluateLocalTransformAtTime(IntPtr node, double seconds, double[] buffer)
                => FbxStandInMath.ToBuffer(Node(node)?.EvaluateLocal(seconds * 1000.0) ?? Matrix4x4.Identity, buffer);

            public static bool ExposeNode_IsSkeletonBone(IntPtr node) => Node(node)?.SkeletonType != null;

            public static int ExposeNode_GetSkeletonType(IntPtr node) => Node(node)?.SkeletonType ?? -1;

            public static double ExposeNode_GetSkeletonLength(IntPtr node) => Node(node)?.SkeletonLength ?? 0;

            public static double ExposeNode_GetSkeletonSize(IntPtr node) => Node(node)?.SkeletonSize ?? 0;

            public static bool ExposeNode_GetIsRotationPropertyActive(IntPtr node) => Node(node)?.SourcePivot.RotationActive ?? false;

            public static int ExposeNode_GetRotationOrder(IntPtr node, FbxNode_EPivotSet pivotSet) => Node(node)?.Pivot((int)pivotSet).RotationOrder ?? 0;

            /// <summary>
            /// Pre-rotation then post-rotation, as XYZ Euler degrees.
            /// </summary>
            public static void ExposeNode_CopyPrePostRotationToBuffer(IntPtr node, double[] buffer, FbxNode_EPivotSet pivotSet)
            {
                FbxStandInPivot pivot = Node(node)?.Pivot((int)pivotSet);
                if (pivot == null) return;
                Vector3 pre = FbxStandInMath.ToEulerXYZ(FbxStandInMath.ToQuaternion(pivot.PreRotation));
                Vector3 post = FbxStandInMath.ToEulerXYZ(FbxStandInMath.ToQuaternion(pivot.PostRotation));
                new double[] { pre.X, pre.Y, pre.Z, post.X, post.Y, post.Z }.CopyTo(buffer, 0);
            }

            public static void ExposeNode_CopyGeometricTransformationToBuffer(IntPtr node, double[] buffer, FbxNode_EPivotSet pivotSet)
                => Node(node)?.Pivot((int)pivotSet).Geometric.CopyTo(buffer, 0);

            public static void ExposeNode_CopyPivotTransformationToBuffer(IntPtr node, double[] buffer, FbxNode_EPivotSet pivotSet)
                => Node(node)?.Pivot((int)pivotSet).PivotTransform.CopyTo(buffer, 0);

            public static int ExposeNode_GetMaterialCount(IntPtr node) => Node(node)?.MaterialIndices.Count ?? 0;

            public static IntPtr ExposeNode_GetMaterialAt(IntPtr node, int index)
            {
                FbxStandInNode standInNode = Node(node);
                if (standInNode == null || index < 0 || index >= standInNode.MaterialIndices.Count) return IntPtr.Zero;
                return Handle(FbxStandInHandles.OwnerOf(node).Materials.ElementAtOrDefault(standInNode.MaterialIndices[index]), node);
            }

            #endregion

            #region animation

            public static int ExposeScene_GetNumberOfAnimationStacks(IntPtr scene) => SceneOf(scene)?.Stacks.Count ?? 0;

            public static IntPtr ExposeScene_GetAnimationStackAtIndex(IntPtr scene, int index) => Handle(SceneOf(scene)?.Stacks.ElementAtOrDefault(index), scene);

            public static int ExposeAnimationStack_GetLengthOfName(IntPtr stack) => Get<FbxStandInStack>(stack)?.Name.Length ?? 0;

            public static void ExposeAnimationStack_CopyNameToBuffer(IntPtr stack, StringBuilder buffer, int capacity)
                => CopyText(Get<FbxStandInStack>(stack)?.Name ?? string.Empty, buffer, capacity);

            public static int ExposeAnimationStack_GetNumberOfAnimationLayers(IntPtr stack) => Get<FbxStandInStack>(stack)?.Layers.Count ?? 0;

            public static IntPtr ExposeAnimationStack_GetAnimationLayerAtIndex(IntPtr stack, int index)
                => Handle(Get<FbxStandInStack>(stack)?.Layers.ElementAtOrDefault(index), stack);

            public static int ExposeAnimationLayer_GetLengthOfName(IntPtr layer) => Get<FbxStandInAnimLayer>(layer)?.Name.Length ?? 0;

            public static void ExposeAnimationLayer_CopyNameToBuffer(IntPtr layer, StringBuilder buffer, int capacity)
                => CopyText(Get<FbxStandInAnimLayer>(layer)?.Name ?? string.Empty, buffer, capacity);

            /// <summary>
            /// Keys live on the first layer of the first stack; other layers have no curves.
            /// </summary>
            private static IntPtr Curve(IntPtr node, IntPtr layer, int channel, int component)
            {
                FbxStandInScene scene = FbxStandInHandles.OwnerOf(node);
                FbxStandInAnimLayer standInLayer = Get<FbxStandInAnimLayer>(layer);
                if (scene == null || standInLayer == null || scene.Stacks.Count == 0 || scene.Stacks[0].Layers.FirstOrDefault() != standInLayer) return IntPtr.Zero;
                return Handle(Node(node)?.GetCurve(channel, component), node);
            }

            public static IntPtr ExposeNode_GetLclTranslationCurve(IntPtr node, IntPtr layer, int component) => Curve(node, layer, 0, component);

            /// <summary>
            /// Rotation curves hold XYZ Euler degrees, without the pre-rotation.
            /// </summary>
            public static IntPtr ExposeNode_GetLclRotationCurve(IntPtr node, IntPtr layer, int component) => Curve(node, layer, 1, component);

            public static IntPtr ExposeNode_GetLclScaleCurve(IntPtr node, IntPtr layer, int component) => Curve(node, layer, 2, component);

            public static int ExposeAnimationCurve_GetNumberOfKeys(IntPtr curve) => Get<FbxStandInCurve>(curve)?.Keys.Count ?? 0;

            public static IntPtr ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(IntPtr curve, int index)
                => Handle(Get<FbxStandInCurve>(curve)?.Keys.ElementAtOrDefault(index), curve);

            public static long ExposeAnimationCurveKey_GetTimeInMilliseconds(IntPtr key) => (long)Math.Round(Get<FbxStandInCurveKey>(key)?.TimeMs ?? 0);

            public static float ExposeAnimationCurveKey_GetValue(IntPtr key) => Get<FbxStandInCurveKey>(key)?.Value ?? 0;

            public static void ExposeAnimationCurve_CopyKeyDataToBuffer(IntPtr curve, long[] timesMs, float[] values, sbyte[] interpolations)
            {
                FbxStandInCurve standInCurve = Get<FbxStandInCurve>(curve);
                if (standInCurve == null) return;
                for (int i = 0; i < standInCurve.Keys.Count && i < timesMs.Length; i++)
                {
                    timesMs[i] = (long)Math.Round(standInCurve.Keys[i].TimeMs);
                    values[i] = standInCurve.Keys[i].Value;
                    interpolations[i] = standInCurve.Keys[i].Interpolation;
                }
            }

            #endregion

            #region poses

            public static int ExposeScene_FindBindPoseForMesh(IntPtr scene, ulong meshNodeId, int fromPoseIndex)
            {
                FbxStandInScene standInScene = SceneOf(scene);
                if (standInScene == null) return -1;
                for (int i = Math.Max(0, fromPoseIndex); i < standInScene.Poses.Count; i++)
                {
                    if (standInScene.Poses[i].IsBindPose && standInScene.Poses[i].Nodes.Any(n => n.NodeId == meshNodeId)) return i;
                }
                return -1;
            }

            public static bool ExposeScene_IsPoseBindPose(IntPtr scene, int poseIndex) => SceneOf(scene)?.Poses.ElementAtOrDefault(poseIndex)?.IsBindPose ?? false;

            /// <summary>
            /// Why a pose is not a valid bind pose under the root node, or null when it is: every
            /// pose node must be in the scene, and the nodes under the root must be in the pose.
            /// </summary>
            private static string BindPoseProblem(FbxStandInScene scene, int poseIndex, ulong rootNodeId)
            {
                FbxStandInPose pose = scene?.Poses.ElementAtOrDefault(poseIndex);
                if (pose == null || !pose.IsBindPose) return $"Pose {poseIndex} is not a bind pose.";
                FbxStandInPoseNode missing = pose.Nodes.FirstOrDefault(n => scene.FindNode(n.NodeId) == null);
                if (missing != null) return $"Pose node {missing.NodeId} is not in the scene.";
                FbxStandInNode root = scene.FindNode(rootNodeId);
                if (root == null) return $"Root node {rootNodeId} is not in the scene.";
                // Only the root's direct children that are bones are checked, and no matrix is
                // compared, while the FBX SDK's bind-pose check walks the hierarchy under the root
                // and compares pose matrices within a tolerance.
                foreach (ulong child in root.Children)
                {
                    FbxStandInNode node = scene.FindNode(child);
                    if (node?.SkeletonType != null && pose.Nodes.All(n => n.NodeId != child)) return $"Bone '{node.Name}' is missing from the bind pose.";
                }
                return null;
            }

            public static bool ExposeScene_IsPoseValidBindPose(IntPtr scene, int poseIndex, ulong rootNodeId) => BindPoseProblem(SceneOf(scene), poseIndex, rootNodeId) == null;

            public static IntPtr ExposeScene_GetIsPoseValidBindPoseStatus(IntPtr scene, int poseIndex, ulong rootNodeId)
                => Handle(new FbxStandInStatus { Message = BindPoseProblem(SceneOf(scene), poseIndex, rootNodeId) ?? string.Empty }, scene);

            public static int ExposeStatus_GetMessageSize(IntPtr status) => Get<FbxStandInStatus>(status)?.Message.Length ?? 0;

            public static void ExposeStatus_GetMessage(IntPtr status, StringBuilder buffer, int size) => CopyText(Get<FbxStandInStatus>(status)?.Message ?? string.Empty, buffer, size + 1);

            public static int ExposeScene_GetNumberOfNodesInPose(IntPtr scene, int poseIndex) => SceneOf(scene)?.Poses.ElementAtOrDefault(poseIndex)?.Nodes.Count ?? 0;

            /// <summary>
            /// Copies the matrix of a pose node (16 numbers row by row) and returns its node id.
            /// </summary>
            public static ulong ExposeScene_CopyMatrixOfPoseNode(IntPtr scene, int poseIndex, int nodeIndex, double[] buffer)
            {
                FbxStandInPoseNode poseNode = SceneOf(scene)?.Poses.ElementAtOrDefault(poseIndex)?.Nodes.ElementAtOrDefault(nodeIndex);
                if (poseNode == null) return 0;
                poseNode.Matrix.CopyTo(buffer, 0);
                return poseNode.NodeId;
            }

            #endregion

            #region mesh geometry

            /// <summary>
            /// Stand-in meshes hold triangles only, so there is nothing to split.
            /// </summary>
            public static void ExposeMesh_Triangulate(IntPtr mesh, IntPtr scene)
            {
            }

            public static int ExposeMesh_GetNumberOfControlPoints(IntPtr mesh) => Mesh(mesh)?.ControlPointCount ?? 0;

            public static int ExposeMesh_GetNumberOfPolygons(IntPtr mesh) => Mesh(mesh)?.PolygonCount ?? 0;

            public static int ExposeMesh_GetNumberOfPolygonsVertices(IntPtr mesh) => Mesh(mesh)?.Triangles.Length ?? 0;

            public static int ExposeMesh_GetPolygonSize(IntPtr mesh, int polygon) => polygon >= 0 && polygon < (Mesh(mesh)?.PolygonCount ?? 0) ? 3 : -1;

            public static int ExposeMesh_GetPolygonVertex(IntPtr mesh, int polygon, int vertex)
            {
                FbxStandInMesh standInMesh = Mesh(mesh);
                int index = polygon * 3 + vertex;
                return standInMesh == null || vertex < 0 || vertex > 2 || index < 0 || index >= standInMesh.Triangles.Length ? -1 : standInMesh.Triangles[index];
            }

            /// <summary>
            /// Control points four numbers each (x, y, z, pad), the size of each polygon and the
            /// control point of each polygon vertex; a null buffer is skipped.
            /// </summary>
            public static void ExposeMesh_CopyMeshInformationToBuffers(IntPtr mesh, double[] controlPoints, int[] polygonSizes, int[] polygonVertices)
            {
                FbxStandInMesh standInMesh = Mesh(mesh);
                if (standInMesh == null) return;
                for (int i = 0; controlPoints != null && i < standInMesh.ControlPointCount; i++)
                {
                    for (int c = 0; c < 3; c++) controlPoints[i * 4 + c] = standInMesh.ControlPoints[i * 3 + c];
                    controlPoints[i * 4 + 3] = 0;
                }
                for (int p = 0; polygonSizes != null && p < standInMesh.PolygonCount; p++) polygonSizes[p] = 3;
                standInMesh.Triangles.CopyTo(polygonVertices ?? new int[standInMesh.Triangles.Length], 0);
            }

            public static int ExposeMesh_GetLayerCount(IntPtr mesh) => Mesh(mesh)?.Layers.Count ?? 0;

            /// <summary>
            /// Always 0 in this stub, while the FBX SDK counts the polygon group elements the mesh
            /// actually has.
            /// </summary>
            public static int ExposeMesh_GetElementPolygonGroupCount(IntPtr mesh) => 0;

            #endregion

            #region smoothing groups and normals

            public static bool ExposeMesh_HasSmoothingGroups(IntPtr mesh) => Mesh(mesh)?.Smoothing != null;

            public static void ExposeMesh_GenerateSmoothingGroups(IntPtr mesh, IntPtr scene) => Mesh(mesh)?.GenerateSmoothingGroups();

            public static int ExposeMesh_GetSmoothingGroupMapping(IntPtr mesh) => Mesh(mesh)?.Smoothing?.Mapping ?? (int)FbxLayerElement_EMappingMode.eNone;

            public static int ExposeMesh_GetSmoothingGroupByPolygon(IntPtr mesh, int polygon) => Mesh(mesh)?.Smoothing?.IndexAt(polygon) ?? 0;

            public static void ExposeMesh_GenerateNormals(IntPtr mesh) => Mesh(mesh)?.GenerateNormals();

            public static int ExposeMesh_GetNumberOfNormals(IntPtr mesh) => Mesh(mesh)?.Normals?.DirectCount ?? 0;

            public static int ExposeMesh_GetNumberOfNormalReferences(IntPtr mesh) => Mesh(mesh)?.Normals?.Index.Count ?? 0;

            public static int ExposeMesh_GetNormalMappingMode(IntPtr mesh) => Mesh(mesh)?.Normals?.Mapping ?? (int)FbxLayerElement_EMappingMode.eNone;

            public static int ExposeMesh_GetNormalReferenceMode(IntPtr mesh) => Mesh(mesh)?.Normals?.Reference ?? 0;

            public static void ExposeMesh_CopyNormalsToBuffer(IntPtr mesh, double[] normals, int[] references) => CopyElement(Mesh(mesh)?.Normals, normals, references);

            private static void CopyElement(FbxStandInElement element, double[] values, int[] indices)
            {
                if (element == null) return;
                for (int i = 0; values != null && i < Math.Min(values.Length, element.Direct.Count); i++) values[i] = element.Direct[i];
                for (int i = 0; indices != null && i < Math.Min(indices.Length, element.Index.Count); i++) indices[i] = element.Index[i];
            }

            public static IntPtr ExposeLayer_GetNormalsElement(IntPtr layer) => Handle(Get<FbxStandInLayer>(layer)?.Normals, layer);

            public static void ExposeLayerElementNormal_CopyToBuffer(IntPtr element, double[] normals, int[] references) => CopyElement(Get<FbxStandInElement>(element), normals, references);

            public static int ExposeLayerElementNormal_GetMappingMode(IntPtr element) => Get<FbxStandInElement>(element)?.Mapping ?? 0;

            public static int ExposeLayerElementNormal_GetReferenceMode(IntPtr element) => Get<FbxStandInElement>(element)?.Reference ?? 0;

            public static void ExposeLayerElementNormal_GetDirectArrayAt(IntPtr element, int index, double[] buffer) => Get<FbxStandInElement>(element)?.CopyDirect(index, buffer);

            public static int ExposeLayerElementNormal_GetIndexArrayAt(IntPtr element, int index) => Get<FbxStandInElement>(element)?.IndexAt(index) ?? -1;

            #endregion

            #region uvs

            public static int ExposeMesh_GetUvSetCount(IntPtr mesh) => Mesh(mesh)?.UvSets.Count ?? 0;

            public static IntPtr ExposeMesh_GetGeometryElementUV(IntPtr mesh, int uvSet) => Handle(Mesh(mesh)?.UvSets.ElementAtOrDefault(uvSet), mesh);

            public static int ExposeGeometryElementUV_GetReferenceMode(IntPtr element) => Get<FbxStandInElement>(element)?.Reference ?? 0;

            public static int ExposeFbxLayerElementUV_GetMappingMode(IntPtr element) => Get<FbxStandInElement>(element)?.Mapping ?? 0;

            public static int ExposeFbxLayerElementUV_GetDirectArrayLength(IntPtr element) => Get<FbxStandInElement>(element)?.DirectCount ?? 0;

            public static int ExposeFbxLayerElementUV_GetIndexArrayAt(IntPtr element, int index) => Get<FbxStandInElement>(element)?.IndexAt(index) ?? -1;

            public static void ExposeGeometryElementUV_GetDirectArrayAt(IntPtr element, int index, float[] buffer) => Get<FbxStandInElement>(element)?.CopyDirect(index, buffer);

            /// <summary>
            /// Where the UV of a polygon vertex sits in the first UV set's direct array.
            /// </summary>
            public static int ExposeMesh_GetTextureUVIndex(IntPtr mesh, int polygon, int vertex)
            {
                FbxStandInElement uvs = Mesh(mesh)?.UvSets.FirstOrDefault();
                if (uvs == null) return -1;
                int index = uvs.Mapping == (int)FbxLayerElement_EMappingMode.eByControlPoint ? ExposeMesh_GetPolygonVertex(mesh, polygon, vertex) : polygon * 3 + vertex;
                return uvs.Reference == (int)FbxLayerElement_EReferenceMode.eIndexToDirect ? uvs.IndexAt(index) : index;
            }

            #endregion

            #region vertex colors

            private static FbxStandInElement Colors(IntPtr layer) => Get<FbxStandInLayer>(layer)?.Colors;

            public static int ExposeLayer_GetNumberOfVertexColors(IntPtr layer) => Colors(layer)?.DirectCount ?? 0;

            public static void ExposeLayer_GetVertexColor(IntPtr layer, int index, float[] rgba) => Colors(layer)?.CopyDirect(index, rgba);

            public static int ExposeLayer_GetColorMappingMode(IntPtr layer) => Colors(layer)?.Mapping ?? 0;

            public static int ExposeLayer_GetColorRefferenceMode(IntPtr layer) => Colors(layer)?.Reference ?? 0;

            public static int ExposeLayer_GetLayerIndexAt(IntPtr layer, int index) => Colors(layer)?.IndexAt(index) ?? -1;

            #endregion

            #region skin

            public static int ExposeMesh_GetNumberOfSkinDerformers(IntPtr mesh) => Mesh(mesh)?.Skin != null ? 1 : 0;

            public static int ExposeMesh_GetNumberOfClusters(IntPtr mesh, int skinIndex) => skinIndex == 0 ? Mesh(mesh)?.Skin?.Clusters.Count ?? 0 : 0;

            public static int ExposeMesh_GetNumberOfWeights(IntPtr mesh, int skinIndex, int clusterIndex) => Cluster(mesh, skinIndex, clusterIndex)?.Indices.Length ?? 0;

            public static int ExposeMesh_GetClusterLinkMode(IntPtr mesh, int skinIndex, int clusterIndex) => Cluster(mesh, skinIndex, clusterIndex)?.LinkMode ?? 0;

            public static IntPtr ExposeMesh_GetClusterLink(IntPtr mesh, int skinIndex, int clusterIndex)
            {
                FbxStandInCluster cluster = Cluster(mesh, skinIndex, clusterIndex);
                return cluster == null ? IntPtr.Zero : Handle(FbxStandInHandles.OwnerOf(mesh).FindNode(cluster.LinkNodeId), mesh);
            }

            public static void ExposeMesh_CopyClusterWeights(IntPtr mesh, int skinIndex, int clusterIndex, int[] controlPointIndices, double[] weights)
            {
                FbxStandInCluster cluster = Cluster(mesh, skinIndex, clusterIndex);
                if (cluster == null) return;
                Array.Copy(cluster.Indices, controlPointIndices, Math.Min(cluster.Indices.Length, controlPointIndices.Length));
                Array.Copy(cluster.Weights, weights, Math.Min(cluster.Weights.Length, weights.Length));
            }

            /// <summary>The bone's global transform at bind time, 16 numbers row by row.</summary>
            public static void ExposeMesh_GetClusterTransformLinkMatrix(IntPtr mesh, int skinIndex, int clusterIndex, double[] buffer)
                => Cluster(mesh, skinIndex, clusterIndex)?.TransformLink.CopyTo(buffer, 0);

            /// <summary>The mesh's global transform at bind time, 16 numbers row by row.</summary>
            public static void ExposeMesh_GetClusterTransformMatrix(IntPtr mesh, int skinIndex, int clusterIndex, double[] buffer)
                => Cluster(mesh, skinIndex, clusterIndex)?.Transform.CopyTo(buffer, 0);

            #endregion

            #region mesh materials

            public static IntPtr ExposeMesh_GetElementMaterial(IntPtr mesh, int layerIndex)
                => Handle(Mesh(mesh)?.Layers.ElementAtOrDefault(layerIndex)?.Materials, mesh);

            /// <summary>The index array belongs to the element, so its handle is the element's.</summary>
            public static IntPtr ExposeMesh_GetElementMaterialIndexArray(IntPtr mesh, IntPtr element) => Get<FbxStandInElement>(element) == null ? IntPtr.Zero : element;

            public static int ExposeMesh_GetElementMaterialMappingMode(IntPtr mesh, IntPtr element) => Get<FbxStandInElement>(element)?.Mapping ?? 0;

            public static int ExposeMesh_GetElementMaterialIndicesCount(IntPtr mesh, IntPtr indexArray) => Get<FbxStandInElement>(indexArray)?.Index.Count ?? 0;

            public static int ExposeMesh_GetElementMaterialIndexAt(IntPtr mesh, IntPtr indexArray, int index) => Get<FbxStandInElement>(indexArray)?.IndexAt(index) ?? -1;

            #endregion

            #region surface materials and textures

            private static FbxStandInMaterial Material(IntPtr material) => Get<FbxStandInMaterial>(material);

            public static int ExposeSurfMat_GetMaterialNameLength(IntPtr material) => Material(material)?.Name?.Length ?? 0;

            public static void ExposeSurfMat_GetMaterialName(IntPtr material, StringBuilder buffer, int capacity) => CopyText(Material(material)?.Name ?? string.Empty, buffer, capacity);

            public static bool ExposeSurfMat_MaterialClassIdIsFbxSurfacePhong(IntPtr material) => Material(material)?.IsPhong ?? false;

            /// <summary>Phong derives from Lambert, so a Phong material is a Lambert too.</summary>
            public static bool ExposeSurfMat_MaterialClassIdIsFbxSurfaceLambert(IntPtr material) => Material(material) != null;

            public static void ExposeSurfMat_GetAmbientColor(IntPtr material, float[] rgb) => Material(material)?.Ambient.CopyTo(rgb, 0);
            public static void ExposeSurfMat_GetDiffuseColor(IntPtr material, float[] rgb) => Material(material)?.Diffuse.CopyTo(rgb, 0);
            public static void ExposeSurfMat_GetSpecular(IntPtr material, float[] rgb) => Material(material)?.Specular.CopyTo(rgb, 0);
            public static void ExposeSurfMat_GetEmissive(IntPtr material, float[] rgb) => Material(material)?.Emissive.CopyTo(rgb, 0);
            public static void ExposeSurfMat_GetReflection(IntPtr material, float[] rgb) => Material(material)?.Reflection.CopyTo(rgb, 0);
            public static float ExposeSurfMat_GetTransparencyFactor(IntPtr material) => Material(material)?.TransparencyFactor ?? 0;
            public static float ExposeSurfMat_GetShininess(IntPtr material) => Material(material)?.Shininess ?? 0;
            public static float ExposeSurfMat_GetSpecularFactor(IntPtr material) => Material(material)?.SpecularFactor ?? 0;
            public static float ExposeSurfMat_GetReflectionFactor(IntPtr material) => Material(material)?.ReflectionFactor ?? 0;

            /// <summary>The number of material properties that have textures connected.</summary>
            public static int ExposeSurfMat_GetTextureCount(IntPtr material) => Material(material)?.Properties.Count(p => p.Textures.Count > 0) ?? 0;

            public static IntPtr ExposeSurfMat_GetPropertyAt(IntPtr material, int index)
                => Handle(Material(material)?.Properties.Where(p => p.Textures.Count > 0).ElementAtOrDefault(index), material);

            public static bool ExposeFbxProperty_IsValid(IntPtr fbxProperty) => Get<FbxStandInProperty>(fbxProperty) != null;

            public static int ExposeFbxProperty_GetTextureSrcObjectCount(IntPtr fbxProperty) => Get<FbxStandInProperty>(fbxProperty)?.Textures.Count ?? 0;

            /// <summary>The stand-in has no layered textures.</summary>
            public static IntPtr ExposeFbxProperty_GetLayeredTextureGetSrcObject(IntPtr fbxProperty, int index) => IntPtr.Zero;

            public static IntPtr ExposeFbxProperty_GetTextureGetSrcObject(IntPtr fbxProperty, int index)
                => Handle(Get<FbxStandInProperty>(fbxProperty)?.Textures.ElementAtOrDefault(index), fbxProperty);

            /// <summary>Every stand-in texture is a file texture.</summary>
            public static IntPtr ExposeFbxProperty_GetTextureAsTextureFile(IntPtr fbxProperty, IntPtr texture) => Get<FbxStandInTexture>(texture) == null ? IntPtr.Zero : texture;

            #endregion

            #region blend shapes

            /// <summary>The mesh is the geometry, so its handle is the geometry's.</summary>
            public static IntPtr ExposeFbxGeometry_New(IntPtr mesh) => Mesh(mesh) == null ? IntPtr.Zero : mesh;

            /// <summary>
            /// Every deformer type other than eSkin gets the blend-shape count here, while the FBX
            /// SDK counts only deformers of the type asked for.
            /// </summary>
            public static int ExposeFbxGeometry_GetDeformerTypeCount(IntPtr geometry, EDeformerType deformerType)
                => deformerType == EDeformerType.eSkin ? ExposeMesh_GetNumberOfSkinDerformers(geometry) : Mesh(geometry)?.BlendShapes.Count ?? 0;

            public static IntPtr ExposeFbxGeometry_GetBlendshapeDeformer(IntPtr geometry, int index) => Handle(Mesh(geometry)?.BlendShapes.ElementAtOrDefault(index), geometry);

            public static int ExposeBlendshape_GetShapeNameLength(IntPtr blendShape) => Get<FbxStandInBlendShape>(blendShape)?.Name.Length ?? 0;

            public static void ExposeBlendshape_GetShapeName(IntPtr blendShape, StringBuilder buffer, int capacity)
                => CopyText(Get<FbxStandInBlendShape>(blendShape)?.Name ?? string.Empty, buffer, capacity);

            public static int ExposeBlendshape_GetShapeChannelCount(IntPtr blendShape) => Get<FbxStandInBlendShape>(blendShape)?.Channels.Count ?? 0;

            public static IntPtr ExposeBlendshape_GetShapeChannel(IntPtr blendShape, int index) => Handle(Get<FbxStandInBlendShape>(blendShape)?.Channels.ElementAtOrDefault(index), blendShape);

            private static FbxStandInChannel Channel(IntPtr channel) => Get<FbxStandInChannel>(channel);

            public static int ExposeBlendshapeChannel_GetBlendshapeNameLength(IntPtr channel) => Channel(channel)?.Name.Length ?? 0;

            public static void ExposeBlendshapeChannel_GetBlendshapeName(IntPtr channel, StringBuilder buffer, int capacity) => CopyText(Channel(channel)?.Name ?? string.Empty, buffer, capacity);

            public static float ExposeBlendshapeChannel_GetDeformValue(IntPtr channel) => (float)(Channel(channel)?.DeformValue ?? 0);

            public static int ExposeBlendshapeChannel_GetTargetShapeCount(IntPtr channel) => Channel(channel)?.Shapes.Count ?? 0;

            public static IntPtr ExposeBlendshapeChannel_GetTargetShape(IntPtr channel, int index) => Handle(Channel(channel)?.Shapes.ElementAtOrDefault(index), channel);

            public static float ExposeBlendshapeChannel_GetWeights(IntPtr channel, int index) => (float)(Channel(channel)?.FullWeights.ElementAtOrDefault(index) ?? 0);

            private static FbxStandInShape Shape(IntPtr shape) => Get<FbxStandInShape>(shape);

            public static int ExposeShape_GetShapeNameLength(IntPtr shape) => Shape(shape)?.Name.Length ?? 0;

            public static void ExposeShape_GetShapeName(IntPtr shape, StringBuilder buffer, int capacity) => CopyText(Shape(shape)?.Name ?? string.Empty, buffer, capacity);

            public static int ExposeShape_GetControlPointsCount(IntPtr shape) => (Shape(shape)?.ControlPoints.Length ?? 0) / 3;

            /// <summary>
            /// Control points four numbers each (x, y, z, pad); false when the buffer is too small.
            /// </summary>
            public static bool ExposeShape_GetControlPointBuffer(IntPtr shape, double[] buffer)
            {
                FbxStandInShape standInShape = Shape(shape);
                int count = (standInShape?.ControlPoints.Length ?? 0) / 3;
                if (standInShape == null || buffer.Length < count * 4) return false;
                for (int i = 0; i < count; i++)
                {
                    for (int c = 0; c < 3; c++) buffer[i * 4 + c] = standInShape.ControlPoints[i * 3 + c];
                    buffer[i * 4 + 3] = 0;
                }
                return true;
            }

            public static int ExposeShape_GetLayerCount(IntPtr shape) => Shape(shape)?.Layers.Count ?? 0;

            public static IntPtr ExposeShape_GetLayerAt(IntPtr shape, int index) => Handle(Shape(shape)?.Layers.ElementAtOrDefault(index), shape);

            #endregion
        }
    }
}
