/*
 * Writes a world's entity hierarchy to an FBX file through a native animator handle and the scene
 * it exposes, both reached through NativeMethods. InitializeExport creates the native handles and
 * CreateNodes maps entities to native node ids. AddMesh hangs geometry, materials, skinning and
 * blend shapes off those nodes, AddTransformReferencePose and AnimationBegin/AddFrame/AnimationEnd
 * write keyframes, and SaveToFile converts and writes the file. Later steps find nodes through
 * GetMappedEntityId, so nodes must exist before meshes or keys refer to them. Vertex and key
 * positions are multiplied by 100, while normals, UVs and rotations pass unscaled. Optional
 * prerotations, computed once per root from a T-pose and a rest pose, are set as node DOF and
 * removed again from the rotation keys.
 */
using Entities;
using Entities.Components;
using Entities.Components.Material;
using Entities.Enumerators;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntityTypes.Texture;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Entities.Abstractions.Helper.IO;
using Entities.Character.Humanoid;
using Entities.Persistence;
using EntitiesExporters.FbxSdkWrapper;
using Time = EntityTypes.Time;

namespace Entities.Exporters.FBX
{
    public class FBXExporter : ExporterBase
    {
        /// <summary>
        /// Native buffers for shape control points and normals use four doubles per point: x, y, z
        /// and a padding slot left at zero. Element n therefore starts at index n * 4; vertex 2
        /// occupies indices 8 to 11.
        /// </summary>
        private const int SHAPE_CONTROL_POINT_STRIDE = 4;

        //Values from blender 4.0
        private const int INTERPOLATION_CONST = 1;
        /// <summary>
        /// INTERPOLATION_CONST is passed for the single reference-pose key, and
        /// INTERPOLATION_LINEAR for every sampled animation frame.
        /// </summary>
        private const int INTERPOLATION_CUBIC = 2;
        private const int INTERPOLATION_LINEAR = 3;


        /// <summary>
        /// Native animator handle created in InitializeExport and destroyed in Dispose only when it
        /// is non-zero. Every CloneAnimator_* call takes it as its first argument.
        /// </summary>
        protected IntPtr exporterInstance { get; private set; }
        /// <summary>
        /// Scene pointer exposed by the animator. The ExposeScene_* calls use it to create blend
        /// shapes, shapes, materials and textures, to find and remove nodes, and to read the native
        /// log buffer.
        /// </summary>
        protected IntPtr exposedScene { get; private set; }

        /// <summary>
        /// Read from the options once per export. It switches both the DOF prerotations and their
        /// removal from keys on or off.
        /// </summary>
        private bool _usePreRotations;
        /// <summary>
        /// Keyed first by the guid of a hierarchy's root, then by entity guid, and holds the
        /// inverse of each entity's prerotation. Filling it once per root lets later calls reuse
        /// the rotations instead of posing the skeleton again.
        /// </summary>
        private Dictionary<Guid, Dictionary<Guid, Quaternion>> modelRestRotationsInv;

        /// <summary>
        /// Reused for every AddFrameEntity call, so per-key position and rotation data needs no new
        /// arrays. The native SetKey call receives their current contents each time.
        /// </summary>
        private readonly double[] _sharedPositionForAddFrame;
        private readonly double[] _sharedRotationForAddFrame;

        /// <summary>
        /// Backup of the hips' parent and the hips bone. BeginUnrealEngineRootAlignment fills it
        /// and EndUnrealEngineRootAlignment restores it and clears the references.
        /// </summary>
        private TransformComponent _rootTransformReference = null;
        private (Vector3, Quaternion) _cachedRootTransformValues = (Vector3.Zero, Quaternion.Identity);
        private TransformComponent _rootBoneReference = null;
        private (Vector3, Quaternion) _cachedRootBoneValues = (Vector3.Zero, Quaternion.Identity);

        /// <summary>
        /// The two shared key buffers are allocated here once; their sizes, 3 and 4, match a
        /// position and a quaternion.
        /// </summary>
        public FBXExporter(ILogger logger) : base(logger)
        {
            _sharedPositionForAddFrame = new double[3];
            _sharedRotationForAddFrame = new double[4];
        }

        /// <summary>
        /// Must run before any other export step, because every later native call uses
        /// exporterInstance or exposedScene. The dictionary of prerotations is also reset here, so
        /// a new export starts without the rotations of a previous one.
        /// </summary>
        protected override void InitializeExport(World world)
        {
            base.InitializeExport(world);
            // Creates the native animator at the export framerate with a single clip named "clip";
            // the two 1 arguments are passed through unchanged.
            exporterInstance = NativeMethods.CloneAnimator_New(ExportTask.Options.Framerate, 1, 1, "clip");
            exposedScene = NativeMethods.CloneAnimator_GetExposeScenePtr(exporterInstance, ExportTask.RedirectStdHandles);

            if (ExportTask.Verbose)
            {
                LogStdOut(logger, exposedScene);
            }

            // Decided once here from the export options; AddFrameEntity,
            // AddNodeTransformReferencePose, PreparePreRotations and CreateNode all read the
            // cached flag.
            _usePreRotations = ExportOptionsHelper.UsePreRotations(ExportTask.Options);

            modelRestRotationsInv = new Dictionary<Guid, Dictionary<Guid, Quaternion>>();
        }

        /// <summary>
        /// In-between shapes are written only when the option asks for them and the target file
        /// version is newer than FBX201100. Otherwise each channel gets only its last shape and a
        /// weight count of 1.
        /// </summary>
        private bool isInbetweenShapesSupported => ExportTask.Options.ExportInbetweenShapes
            && ExportTask.Options.FbxFileVersion > FBXFileVersion.FBX201100;

        /// <summary>
        /// Creates one native blend-shape deformer per Blendshape and one channel per
        /// BlendshapeChannel, fills each channel through AddShape and attaches the deformer to the
        /// mesh. The base vertex and normal arrays are built once here and shared by all shapes.
        /// </summary>
        private void ExportBlendShapes(IntPtr meshPtr, IMeshComponent meshComponent)
        {
            // Returns early when either blend shapes or triangles are missing.
            if (meshComponent.blendshapes == null || meshComponent.triangles == null) return;

            // The original arrays hold the unchanged mesh, and the shape arrays are scratch copies
            // that AddShape overwrites for every shape. Vertices are scaled by 100 to match the
            // scene units; a vertex at (0.01, 0.02, 0) becomes (1, 2, 0, 0).
            var originalControlPoints = new double[meshComponent.vertices.Length * SHAPE_CONTROL_POINT_STRIDE];
            var shapeControlPoints = new double[meshComponent.vertices.Length * SHAPE_CONTROL_POINT_STRIDE];

            // A mesh without normals gets zero-length normal arrays, so the normal loop below and
            // the native normal copy in AddShape handle no elements.
            var originalNormals = new double[(meshComponent.normals?.Length ?? 0) * SHAPE_CONTROL_POINT_STRIDE];
            var shapeNormals = new double[(meshComponent.normals?.Length ?? 0) * SHAPE_CONTROL_POINT_STRIDE];

            for (int i = 0; i < meshComponent.vertices.Length; i++)
            {
                Vector3 vertices = meshComponent.vertices[i];
                originalControlPoints[i * SHAPE_CONTROL_POINT_STRIDE] = vertices.X * 100.0;
                originalControlPoints[i * SHAPE_CONTROL_POINT_STRIDE + 1] = vertices.Y * 100.0;
                originalControlPoints[i * SHAPE_CONTROL_POINT_STRIDE + 2] = vertices.Z * 100.0;
                originalControlPoints[i * SHAPE_CONTROL_POINT_STRIDE + 3] = 0; //Padding
            }


            for (int i = 0; i < (meshComponent.normals?.Length ?? 0); i++)
            {
                Vector3 normal = meshComponent.normals[i];
                originalNormals[i * SHAPE_CONTROL_POINT_STRIDE] = normal.X;
                originalNormals[i * SHAPE_CONTROL_POINT_STRIDE + 1] = normal.Y;
                originalNormals[i * SHAPE_CONTROL_POINT_STRIDE + 2] = normal.Z;
                originalNormals[i * SHAPE_CONTROL_POINT_STRIDE + 3] = 0; //Padding
            }


            // Shapes must be added to a channel before its weight count and default deform value
            // are set, and each channel must be filled before it is added to the blend shape. A
            // failed add only logs a warning, and the deformer is still attached to the mesh.
            foreach (Blendshape blendshape in meshComponent.blendshapes)
            {
                IntPtr blendshapePtr = NativeMethods.ExposeScene_CreateBlendShape(exposedScene, blendshape.name);
                for (int c = 0; c < blendshape.numberOfChannels; c++)
                {
                    BlendshapeChannel channel = blendshape.GetChannel(c);
                    IntPtr blendshapeChannelPtr = NativeMethods.ExposeScene_CreateBlendshapeChannel(exposedScene, channel.name);

                    BlendshapeShape[] shapes = channel.Shapes;

                    AddShape(channel, shapes, blendshapeChannelPtr, meshComponent, originalControlPoints, shapeControlPoints,
                        originalNormals, shapeNormals);
                    // The weight count matches the number of shapes actually added: all of them
                    // when in-betweens are supported, otherwise 1 for the last shape.
                    NativeMethods.ExposeBlendshapeChannel_SetWeightsCount(blendshapeChannelPtr,
                        isInbetweenShapesSupported ? channel.numberOfShapes : 1);
                    NativeMethods.ExposeBlendshapeChannel_SetDeformValue(blendshapeChannelPtr, channel.defaultDeformValue);

                    if (!NativeMethods.ExposeBlendshape_AddBlendshapeChannel(blendshapePtr, blendshapeChannelPtr))
                    {
                        logger.Warning("Failed to add blendshape channel to blendshape");
                    }
                }

                NativeMethods.ExposeMesh_AddDeformer(meshPtr, blendshapePtr);
            }
        }

        /// <summary>
        /// Turns each shape of a channel into a full native shape: every control point and normal
        /// starts from the base mesh, and only the points listed in the shape's diff arrays are
        /// replaced. The shape is then added to the channel with its frameWeight.
        /// </summary>
        private void AddShape(BlendshapeChannel channel, BlendshapeShape[] shapes, IntPtr blendshapeChannelPtr,
            IMeshComponent meshComponent, double[] originalControlPoints, double[] shapeControlPoints, double[] originalNormals,
            double[] shapeNormals)
        {
            //See https://help.autodesk.com/view/FBX/2016/ENU/?guid=FBX_Developer_Help_scenes_geometry_how_to_animate_blend_shapes_shape_animation_html

            for (int i = 0; i < shapes.Length; i++)
            {
                //Exporting inbetween shapes not supported (bug in FBX SDK)
                //See https://forums.autodesk.com/t5/fbx-forum/confusion-about-shapes-and-inbetweens/td-p/5466718
                if (!isInbetweenShapesSupported && i + 1 < shapes.Length
                ) //Export shapes for any FBX SDK version (even if multiple frames are provided) but skip inbetween unless explicitly overwritten.
                {
                    // Without in-between support every shape except the last is skipped; for three
                    // shapes, i = 0 and 1 continue and only i = 2 is exported.
                    continue;
                }

                // A null entry is logged and skipped, so the channel gets fewer target shapes than
                // it has entries.
                BlendshapeShape blendshapeShape = shapes[i];
                if (blendshapeShape == null)
                {
                    logger.Warning($"Exported shape {i} for {channel.name} is empty");
                    continue;
                }

                // Resetting the scratch buffer before every shape keeps the diffs of one shape
                // from leaking into the next.
                Array.Copy(originalControlPoints, shapeControlPoints, originalControlPoints.Length);
                for (int p = 0; p < blendshapeShape.numberOfDiffPoints; p++)
                {
                    int vertexIndex = blendshapeShape.GetDiffIndexToVertexIndex(p);
                    Vector3 controlPoint = blendshapeShape.vertices[p];
                    // Relative shapes store offsets, so the base vertex is added; absolute shapes
                    // store final positions. A base vertex (1, 0, 0) with offset (0, 0.5, 0) gives
                    // (1, 0.5, 0), written as (100, 50, 0).
                    if (!blendshapeShape.isAbsolute) controlPoint += meshComponent.vertices[vertexIndex];
                    shapeControlPoints[vertexIndex * SHAPE_CONTROL_POINT_STRIDE] = controlPoint.X * 100.0;
                    shapeControlPoints[vertexIndex * SHAPE_CONTROL_POINT_STRIDE + 1] = controlPoint.Y * 100.0;
                    shapeControlPoints[vertexIndex * SHAPE_CONTROL_POINT_STRIDE + 2] = controlPoint.Z * 100.0;
                }

                IntPtr shapePtr = NativeMethods.ExposeScene_CreateShape(exposedScene, blendshapeShape.name);
                int controlPointsLength = meshComponent.vertices.Length;
                NativeMethods.ExposeShape_InitControlPoints(shapePtr, controlPointsLength);
                NativeMethods.ExposeShape_SetControlPointBuffer(shapePtr, shapeControlPoints, 0, null);


                // Normals follow the same reset-and-patch pattern as control points, but they are
                // not scaled by 100.
                Array.Copy(originalNormals, shapeNormals, originalNormals.Length);
                for (int n = 0; n < blendshapeShape.numberOfDiffNormals; n++)
                {
                    int normalIndex = blendshapeShape.GetDiffIndexToNormalIndex(n);
                    Vector3 normal = blendshapeShape.normals[n];
                    if (!blendshapeShape.isAbsolute) normal += meshComponent.normals[normalIndex];
                    shapeNormals[normalIndex * SHAPE_CONTROL_POINT_STRIDE] = normal.X;
                    shapeNormals[normalIndex * SHAPE_CONTROL_POINT_STRIDE + 1] = normal.Y;
                    shapeNormals[normalIndex * SHAPE_CONTROL_POINT_STRIDE + 2] = normal.Z;
                }

                // Normals are treated as per polygon vertex when there is one for every triangle
                // index, otherwise as one per control point. With 2 triangles (6 indices), 6
                // normals map per polygon vertex and 4 normals map per control point.
                var numberOfTriangleIndices = meshComponent.normals?.Length == meshComponent.triangles.Length; //By Triangle
                IntPtr shapeElementNormal = NativeMethods.ExposeShape_CreateElementNormal(shapePtr);
                if (numberOfTriangleIndices)
                {
                    NativeMethods.ExposeLayerElementNormal_SetMappingMode(shapeElementNormal,
                        (int)FBXMappingMode.eByPolygonVertex);
                }
                else
                {
                    NativeMethods.ExposeLayerElementNormal_SetMappingMode(shapeElementNormal,
                        (int)FBXMappingMode.eByControlPoint);
                }

                NativeMethods.ExposeLayerElementNormal_SetReferenceMode(shapeElementNormal, (int)FBXReferenceMode.eDirect);
                NativeMethods.ExposeLayerElementNormal_CopyFromBuffer(shapeElementNormal, meshComponent.normals?.Length ?? 0,
                    shapeNormals, 0, null);

                // The shape is added with frameWeight as its full weight; a failed add is only
                // logged, and the loop goes on with the next shape.
                if (!NativeMethods.ExposeBlendshapeChannel_AddTargetShape(blendshapeChannelPtr, shapePtr,
                        blendshapeShape.frameWeight, false))
                {
                    logger.Warning("Failed to add shape to blendshape channel");
                }
            }
        }


        /// <summary>
        /// When SkipActorSecondRootBone is set, every entity carrying a NewtonComponent is marked
        /// as an imported root. If it has exactly one child named "Root", that child gets the
        /// parent's name through NameReplacementComponent, which CreateNode then uses as the node
        /// name.
        /// </summary>
        protected override void ApplyHierachyChanges(List<Entity> allEntitiesToExport)
        {
            base.ApplyHierachyChanges(allEntitiesToExport);

            if (ExportTask.Options.SkipActorSecondRootBone)
            {
                foreach (var entity in allEntitiesToExport)
                {
                    if (entity.TryGetComponent(out NewtonComponent _))
                    {
                        entity.AddComponentIfNotExist<ImportedRootComponent>();
                        if (entity.childCount == 1 && entity.GetChild(0)?.name == "Root")
                        {
                            entity.GetChild(0).AddComponent<NameReplacementComponent>().ReplacementName = entity.name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates native nodes in hierarchy order, so each parent is mapped before its children
        /// ask for its id. With an imported root below rootEntity, only the hierarchies under that
        /// imported root's children are created, and the imported root entity gets no node of its
        /// own.
        /// </summary>
        protected override void CreateNodes(Entity rootEntity, string namespaceName)
        {
            HumanoidComponent humanoid = rootEntity.GetComponent<HumanoidComponent>();

            if (_useUnrealEngineRootAlignment) BeginUnrealEngineRootAlignment(rootEntity);

            if (rootEntity.TryGetComponentInChildren(out ImportedRootComponent importedRootComponent))
            {
                foreach (Entity rootSiblingEntity in importedRootComponent.entity.children)
                {
                    foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootSiblingEntity))
                    {
                        // Children of the imported root become scene-root nodes unless they carry
                        // a mesh; mesh children are still parented to the imported root's id.
                        bool isRoot = entity.parent == importedRootComponent.entity && !entity.TryGetComponentWithInterface<IMeshComponent>(out _);
                        CreateNode(entity, humanoid, namespaceName, isRoot);
                    }
                }
            }
            else
            {
                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
                {
                    CreateNode(entity, humanoid, namespaceName, entity.IsRoot());
                }
            }

            if (_useUnrealEngineRootAlignment) EndUnrealEngineRootAlignment();
        }

        /// <summary>
        /// A root node is given parent id 0, which stands for the scene root. It takes the world
        /// scale but a zero position and identity rotation, so its world placement is not part of
        /// the node's own transform. Other nodes use local position, rotation and scale.
        /// </summary>
        private void CreateNode(Entity entity, HumanoidComponent humanoid, string namespaceName, bool isRoot)
        {
            // /!\ for Unity, holy hack ahead!
            // convert Unity's meters to Autodesk's centimeters.
            // The scene is scaled uniformally, later keyframes will have their translation scaled back to 100%

            ulong parentNodeId = isRoot ? 0 : GetMappedEntityId(entity.parent);
            // A NameReplacementComponent from ApplyHierachyChanges takes precedence over the usual
            // mapped name.
            string entityName = entity.TryGetComponent(out NameReplacementComponent replacementComponent)
                ? replacementComponent.ReplacementName
                : GetMappedEntityName(entity);
            var position = FBXExporterHelper.PositionToDouble(isRoot ? entity.transform.position : entity.transform.localPosition); //not world
            Quaternion q = isRoot ? entity.transform.rotation : entity.transform.localRotation;
            var quaternion = new double[] { q.X, q.Y, q.Z, q.W }; //not world

            var scale = isRoot ? FBXExporterHelper.ToDoubleArray(entity.transform.lossyScale) : FBXExporterHelper.ToDoubleArray(entity.transform.localScale); //not world

            var auxiliaryRotation = new[] { 0.0, 0.0, 0.0, 1.0 };
            bool applyAuxiliaryRotation = false;

            if (isRoot)
            {
                position = FBXExporterHelper.PositionToDouble(System.Numerics.Vector3.Zero);
                // Copying the identity auxiliaryRotation into quaternion resets a root's rotation
                // to (0, 0, 0, 1).
                Array.Copy(auxiliaryRotation, quaternion, quaternion.Length);
            }

            if (ExportTask.Verbose)
            {
                logger.Verbose($"Created new node {entityName} with parent {parentNodeId}");
            }

            // The node type passed to the native side is -1 for entities with a mesh and 0
            // otherwise. A non-mesh entity bound in the humanoid becomes 2; an unbound one without
            // children becomes 3.
            var nodeType = entity.GetComponentWithInterface<IMeshComponent>() == null
                ? 0
                : -1;

           


            if (nodeType >= 0)
            {
                var isHumanoidBone = humanoid?.IsEntityBinded(entity) ?? false;
                if (isHumanoidBone)
                {
                    nodeType = 2;
                }
                else if (entity.childCount == 0)
                {
                    nodeType = 3;
                }
            }

            // With AlwaysExportMeshAsSceneRoot, mesh nodes are reparented to the scene root
            // whatever their place in the hierarchy.
            if (entity.GetComponentWithInterface<IMeshComponent>() != null && ExportTask.Options.AlwaysExportMeshAsSceneRoot)
            {
                parentNodeId = 0;
            }

            // For the MannequinUE4 target, mesh nodes get an extra rotation about the X axis: -90
            // degrees with prerotations, -45 without. It replaces the node's own rotation in the
            // transform and is also set as the DOF with XYZ order.
            if (ExportTask.Options.SkeletonTarget == ExportSkeletonTarget.MannequinUE4
                && entity.GetComponentWithInterface<IMeshComponent>() != null)
            {
                float angle = _usePreRotations ? -90 : -45;
                var rotation = Quaternion.CreateFromYawPitchRoll(0, angle * Mathf.Deg2Rad, 0);
                applyAuxiliaryRotation = true;
                auxiliaryRotation = FBXExporterHelper.QRotationToDouble(rotation);
            }


            // The entity's guid hash is passed along. The returned id is recorded so that
            // GetMappedEntityId finds the node later, and every later lookup depends on this
            // mapping.
            ulong entityNodeId = NativeMethods.CloneAnimator_SetNode(exporterInstance, parentNodeId, entityName, namespaceName,
                entity.guid.GetHashCode(), nodeType);
            AddMappedEntityId(entity, entityNodeId);


            // /!\ don't forget that the scene is root is now scaled 100.0
            // Setting node transform and DOF has to happen after calling CloneAnimator_SetNode because the node will get removed if all animation keyframes would have the same values as the bind pose
            NativeMethods.CloneAnimator_SetNodeTransform(exporterInstance, entityNodeId, position,
                applyAuxiliaryRotation ? auxiliaryRotation : quaternion, scale);
            // A DOF order of -1 is passed when no auxiliary rotation applies; otherwise XYZ with
            // the auxiliary rotation.
            NativeMethods.CloneAnimator_SetNodeDOF(exporterInstance, entityNodeId, !applyAuxiliaryRotation ? -1 : (int)FBXEuler.XYZ, auxiliaryRotation);

            if (ExportTask.Verbose) LogStdOut(logger, exposedScene);
        }

        /// <summary>
        /// Writes one constant key per non-mesh node at zeroTime, holding the ReferencePose
        /// transform. Prerotations are prepared first, because the reference pose and the removal
        /// of prerotations depend on them.
        /// </summary>
        protected override void AddTransformReferencePose(Entity rootEntity, Time zeroTime)
        {
            PreparePreRotations(rootEntity);

            // Poses the humanoid into the configured reference pose before sampling transforms;
            // the pose is not restored here.
            PutSkeletonInATargetPose(rootEntity.GetComponent<HumanoidComponent>(), ExportTask.Options.ReferencePose);

            if (rootEntity.TryGetComponentInChildren(out ImportedRootComponent importedRootComponent))
            {
                foreach (Entity rootSiblingEntity in importedRootComponent.entity.children)
                {
                    foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootSiblingEntity))
                    {
                        if (!entity.TryGetComponentWithInterface<IMeshComponent>(out _))
                            AddNodeTransformReferencePose(rootEntity, zeroTime, entity, entity.parent == importedRootComponent.entity);
                    }
                }
            }
            else
            {
                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
                {
                    if (!entity.TryGetComponentWithInterface<IMeshComponent>(out _))
                        AddNodeTransformReferencePose(rootEntity, zeroTime, entity, entity.IsRoot());
                }
            }
        }

        /// <summary>
        /// Builds a one-key animation for a single node. Roots use world position, rotation and
        /// lossy scale; others use local values. The key is framed by AddKeyBegin and AddKeyEnd
        /// with zero preallocated keys.
        /// </summary>
        private void AddNodeTransformReferencePose(Entity rootEntity, Time zeroTime, Entity entity, bool isRoot)
        {
            TransformComponent transform = entity.transform;
            ulong nodeId = GetMappedEntityId(entity);
            Vector3 position = isRoot ? transform.position : transform.localPosition; //not world
            Quaternion rotation = isRoot ? transform.rotation : transform.localRotation; //not world
            Vector3 scale = isRoot ? transform.lossyScale : transform.localScale; //not world

            //Prerotations are applied to the hips bone as FKRoot. This will effect the transform of the bone, so we have to remove this prerotation.
            //Normally, this would be a global rotation that has to be applied first, but since this only affects the hips bone which has no parents, we can do this here.
            if (_usePreRotations && modelRestRotationsInv.TryGetValue(rootEntity.guid, out Dictionary<Guid, Quaternion> entityAndRotation) &&
                entityAndRotation.ContainsKey(entity.guid))
            {
                // Multiplying the local rotation by the stored inverse prerotation cancels the DOF
                // prerotation. An entity in its rest pose therefore keys its T-pose local
                // rotation: inv(rest * inv(T)) * rest = T.
                rotation = entityAndRotation[entity.guid] * transform.localRotation;
            }

            var posArr = FBXExporterHelper.PositionToDouble(position);
            var quatArr = new double[] { rotation.X, rotation.Y, rotation.Z, rotation.W };
            var scaleArr = FBXExporterHelper.ToDoubleArray(scale);

            // Unlike the preallocated frames of AnimationBegin, this key is added through AddKey
            // with INTERPOLATION_CONST and the three true flags.
            NativeMethods.CloneAnimator_AddKeyBegin(exporterInstance, nodeId, 0, 0, 0);
            NativeMethods.CloneAnimator_AddKey(exporterInstance, nodeId, zeroTime.GetMilliseconds(), posArr, quatArr, scaleArr, INTERPOLATION_CONST, true, true, true, false);
            NativeMethods.CloneAnimator_AddKeyEnd(exporterInstance, nodeId);
        }

        /// <summary>
        /// On the first call for a root with a humanoid, computes each entity's prerotation as rest
        /// local rotation times the inverse T-pose local rotation, sets it as node DOF and stores
        /// its inverse. Later calls for the same root only set the stored prerotations on the nodes
        /// again.
        /// </summary>
        private void PreparePreRotations(Entity rootEntity)
        {
            if (_usePreRotations && !modelRestRotationsInv.ContainsKey(rootEntity.root.guid) &&
                rootEntity.GetComponent<HumanoidComponent>() is HumanoidComponent humanoid)
            {
                
                // The current pose is saved before the skeleton is moved into T-pose and rest
                // pose, and it is applied again at the end, so callers see the skeleton as it was.
                HumanBodyPose humanBodyPose = new HumanBodyPose();
                humanBodyPose.InitializeFromHumanoid(humanoid);

                //Change avatar to T-Pose to calculate prerotations
                PutSkeletonInATargetPose(humanoid, ExportSkeletonPose.TPose);
                
                // Keyed by entity guid through Add, so two entities with the same guid in one
                // hierarchy would throw.
                Dictionary<Guid, Quaternion> tPoseLocalRotations = new Dictionary<Guid, Quaternion>();
                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
                {
                    tPoseLocalRotations.Add(entity.guid, entity.transform.localRotation);
                }
                PutSkeletonInATargetPose(humanoid, ExportTask.Options.RestPose);

                
                Dictionary<Guid, Quaternion> entityIdToPreRotationInv = new Dictionary<Guid, Quaternion>();
                double[] prerotationArray = new double[4];
                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
                {
                    // A bone whose rest and T-pose rotations are equal gets an identity
                    // prerotation, and its keys stay unchanged.
                    var result = entity.transform.localRotation * tPoseLocalRotations[entity.guid].Invert();
                    prerotationArray[0] = result.X;
                    prerotationArray[1] = result.Y;
                    prerotationArray[2] = result.Z;
                    prerotationArray[3] = result.W;
                    var entityId = GetMappedEntityId(entity);
                    NativeMethods.CloneAnimator_SetNodeDOF(exporterInstance, entityId, (int)FBXEuler.XYZ, prerotationArray);
                    entityIdToPreRotationInv.Add(entity.guid, result.Invert());
                }
                // Stored under rootEntity.root.guid; AddFrameEntity looks up entity.root.guid, so
                // both must resolve to the same root.
                modelRestRotationsInv.Add(rootEntity.root.guid, entityIdToPreRotationInv);

                humanoid.ApplyPose(humanBodyPose);
            }
            else if (_usePreRotations && modelRestRotationsInv.ContainsKey(rootEntity.root.guid) &&
                rootEntity.GetComponent<HumanoidComponent>() is HumanoidComponent humanoid2)
            {
                //If we are using prerotations through a humanoid component, we need to remove the prerotation from the transform of the bones.
                //We use a quaternion multiplication for this from the back, as we want to remove this from the local transform of the bone.
                //Meaning that we first use the T-Pose to apply it, then after we have the actual roation for the bone we apply the inverse of hte prerotation.
                //Quaternion multiplication is not commutive so we have to use the retro multiplication to make it work as intended.
                double[] prerotationArray = new double[4];
                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
                {
                    // Inverting the stored inverse gives back the prerotation set on the first
                    // call.
                    var result = modelRestRotationsInv[rootEntity.root.guid][entity.guid].Invert();
                    prerotationArray[0] = result.X;
                    prerotationArray[1] = result.Y;
                    prerotationArray[2] = result.Z;
                    prerotationArray[3] = result.W;
                    var entityId = GetMappedEntityId(entity);
                    NativeMethods.CloneAnimator_SetNodeDOF(exporterInstance, entityId, (int)FBXEuler.XYZ, prerotationArray);
                }
            }
        }
        
        /// <summary>
        /// PreparePreRotations must run before the frames, because AddFrameEntity reads its stored
        /// inverse rotations. AddKeyBegin is then opened for every entity from rootEntity down, and
        /// AnimationEnd must close each one.
        /// </summary>
        protected override void AnimationBegin(Entity rootEntity, int numberOfKeys)
        {
            PreparePreRotations(rootEntity);

            foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
            {
                AddFrameBeginEntity(entity, numberOfKeys);
            }
        }

        /// <summary>
        /// Adds begin frames to the animation for specified entity
        /// <remarks>
        /// Begin and End is a lock feature for the recorder to pre allocate memory
        /// </remarks>
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="numberOfKeys"></param>
        private void AddFrameBeginEntity(Entity entity, int numberOfKeys)
        {
            ulong nodeId = GetMappedEntityId(entity);
            // numberOfKeys is passed twice to preallocate room for every frame. AddFrameEntity
            // later fills the slots by frameIndex through SetKey.
            NativeMethods.CloneAnimator_AddKeyBegin(exporterInstance, nodeId, numberOfKeys, numberOfKeys, 0);
        }

        /// <summary>
        /// Closes the key block that AnimationBegin opened for each entity in the same hierarchy.
        /// </summary>
        protected override void AnimationEnd(Entity rootEntity)
        {
            foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
            {
                AddFrameEndEntity(entity);
            }
        }

        /// <summary>
        /// Adds the end key frame to the specified entity
        /// </summary>
        /// <param name="entity"></param>
        private void AddFrameEndEntity(Entity entity)
        {
            ulong nodeId = GetMappedEntityId(entity);
            NativeMethods.CloneAnimator_AddKeyEnd(exporterInstance, nodeId);
        }

        /// <summary>
        /// Samples every node's current transform for one frame. It walks the hierarchy like
        /// CreateNodes, so root flags and the temporary hips alignment match the ones used when the
        /// nodes were created.
        /// </summary>
        protected override void AddFrame(Entity rootEntity, double time, int frameIndex)
        {
            if (_useUnrealEngineRootAlignment) BeginUnrealEngineRootAlignment(rootEntity);

            if (rootEntity.TryGetComponentInChildren(out ImportedRootComponent importedRootComponent))
            {
                foreach (Entity rootSiblingEntity in importedRootComponent.entity.children)
                {
                    foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootSiblingEntity))
                    {
                        AddFrameEntity(entity, time, frameIndex, entity.parent == importedRootComponent.entity);
                    }
                }
            }
            else
            {
                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
                {
                    AddFrameEntity(entity, time, frameIndex, entity.IsRoot());
                }
            }

            if (_useUnrealEngineRootAlignment) EndUnrealEngineRootAlignment();
        }

        /// <summary>
        /// Non-mesh nodes get a position and rotation key at frameIndex with no scale; visible
        /// meshes get one blend-shape key per channel. Positions are scaled by 100 and rotations
        /// have their prerotation removed first.
        /// </summary>
        private void AddFrameEntity(Entity entity, double time, int frameIndex, bool isRoot)
        {
            // /!\ for Unity, holy hack ahead!
            // convert Unity's meters to Autodesk's centimeters.
            // The scene will be scaled uniformally, later keyframes will have their translation scaled back to 100%

            Vector3 position = isRoot ? entity.transform.position : entity.transform.localPosition; //not world localPosition
            Quaternion rotation = isRoot ? entity.transform.rotation : entity.transform.localRotation; //not world localRotation

            //Prerotations are applied to the hips bone as FKRoot. This will effect the transform of the bone, so we have to remove this prerotation.
            //Generally, this would be a global rotation that has to be applied first, but since this only affects the hips bone which has no parents, we can do this here.
            if (_usePreRotations && modelRestRotationsInv.TryGetValue(entity.root.guid, out Dictionary<Guid, Quaternion> entityAndRotation) &&
                entityAndRotation.ContainsKey(entity.guid))
            {
                // Same removal as in the reference pose, so keys and DOF combine to the sampled
                // rotation.
                rotation = entityAndRotation[entity.guid] * entity.transform.localRotation;
            }

            _sharedPositionForAddFrame[0] = position.X * 100.0f;
            _sharedPositionForAddFrame[1] = position.Y * 100.0f;
            _sharedPositionForAddFrame[2] = position.Z * 100.0f;

            _sharedRotationForAddFrame[0] = rotation.X;
            _sharedRotationForAddFrame[1] = rotation.Y;
            _sharedRotationForAddFrame[2] = rotation.Z;
            _sharedRotationForAddFrame[3] = rotation.W;

            ulong nodeId = GetMappedEntityId(entity);

            // Mesh nodes get no transform key here, only blend-shape weights below.
            if (entity.GetComponentWithInterface<MeshBaseComponent>() == null)
            {
                NativeMethods.CloneAnimator_SetKey(exporterInstance, nodeId, frameIndex, time, _sharedPositionForAddFrame,
                    _sharedRotationForAddFrame, null, INTERPOLATION_LINEAR);
            }

            //Export BlendShapes
            if (entity.GetComponentWithInterface<MeshBaseComponent>() is MeshBaseComponent meshComponent && meshComponent.Visible)
            {
                for (var i = 0; i < (meshComponent.blendshapes?.Length ?? 0); i++)
                {
                    Blendshape blendShape = meshComponent.blendshapes[i];
                    for (var c = 0; c < blendShape.numberOfChannels; c++)
                    {
                        BlendshapeChannel channel = blendShape.GetChannel(c);
                        // The blend shape's array index is passed with the channel name, and the
                        // weight is clamped to 0..100, so 120 is written as 100 and -5 as 0.
                        NativeMethods.CloneAnimator_AddBlendAnimation(exporterInstance, nodeId, channel.name, i, (float)time, Mathf.Clamp(channel.deformValue, 0f, 100f));
                    }
                }
            }

            if (ExportTask.Verbose)
            {
                LogStdOut(logger, exposedScene);
            }
        }

        /// <summary>
        /// Reads the native scene's output buffer. When it is non-empty the buffer is copied into a
        /// StringBuilder of that size and logged once at Information level; a size of 0 or less
        /// logs nothing.
        /// </summary>
        private static void LogStdOut(ILogger logger, IntPtr scenePtr)
        {
            int size = NativeMethods.ExposeScene_GetOutputFileBufferSize(scenePtr);
            if (size > 0)
            {
                var buffer = new StringBuilder(size);
                NativeMethods.ExposeScene_CopyOutputFileToBuffer(scenePtr, buffer, size);
                logger.Information(buffer.ToString());
            }
        }

        /// <summary>
        /// Skeleton nodes are written only for visible skinned meshes. A true result means
        /// ExportSkeleton ran and the mesh had a bones array.
        /// </summary>
        protected override bool AddMeshSkeletonNodes(Entity entity)
        {
            var meshComponent = entity.GetComponentWithInterface<IMeshComponent>();
            bool shouldAddSkeleton = meshComponent.IsSkinnedMesh && meshComponent.Visible;
            return shouldAddSkeleton ? ExportSkeleton(exporterInstance, meshComponent) : false;
        }
        
        /// <summary>
        /// Base bookkeeping runs first, then the native node with the mapped id is removed from the
        /// scene.
        /// </summary>
        protected override void RemoveNode(Entity entity)
        {
            base.RemoveNode(entity);

            ulong nodeId = GetMappedEntityId(entity);
            NativeMethods.ExposeScene_RemoveNode(exposedScene, nodeId);
        }
        
        /// <summary>
        /// The node must already exist: an unmapped entity (id 0) or a node the scene cannot find
        /// throws. Geometry comes first because ExportStaticMesh creates the mesh that
        /// ExposeNode_GetMesh then returns for materials and blend shapes.
        /// </summary>
        protected override void AddMesh(Entity entity, bool exportSkeleton)
        {
            IMeshComponent meshComponent = entity.GetComponentWithInterface<IMeshComponent>();
            ulong nodeId = GetMappedEntityId(entity);
            if (nodeId == 0)
            {
                throw new Exception($"[{nameof(AddMesh)}] Entity cannot be resolved in mapping: {entity}");
            }

            IntPtr nodePtr = NativeMethods.ExposeScene_FindNodeWithId(exposedScene, nodeId);

            if (nodePtr.ToInt64() == 0)
            {
                throw new Exception($"[{nameof(AddMesh)}] nodePtr cannot be resolved in mapping: {nodeId}");
            }
            
            ExportStaticMesh(exporterInstance, meshComponent, nodeId, out double[] controlPoints);
            IntPtr fbxMesh = NativeMethods.ExposeNode_GetMesh(nodePtr);
            var materialComponents = entity.GetComponents<MaterialComponent>() ?? new List<MaterialComponent>();
            ExportMaterials(nodePtr, fbxMesh, materialComponents, meshComponent);

            // Skin and bind pose are written only for skinned meshes and only when the caller asks
            // for the skeleton; blend shapes are exported either way.
            if (meshComponent.IsSkinnedMesh)
            {
                if (exportSkeleton)
                {
                    ExportBindPose(exporterInstance, nodeId, meshComponent);
                    ExportSkin(exporterInstance, nodeId, meshComponent);
                }
            }

            ExportBlendShapes(fbxMesh, meshComponent);

            

            if (ExportTask.Verbose)
            {
                LogStdOut(logger, exposedScene);
            }
        }

        /// <summary>
        /// Replaces every hyphen and space with an underscore, so "Left Arm-01" becomes
        /// "Left_Arm_01".
        /// </summary>
        protected override string NodeNameConvension(string nodeName)
        {
            return s_nameConvensionPattern.Replace(nodeName, "_");
        }

        /// <summary>
        /// The native animator is destroyed only if InitializeExport created one.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (exporterInstance != IntPtr.Zero) NativeMethods.CloneAnimator_Destroy(exporterInstance);
        }

        /// <summary>
        /// Writes the mesh's vertices as control points scaled by 100, with four doubles per point
        /// and a zero pad, builds triangles from the index array at the node, then adds normals and
        /// UVs. A mesh with null triangles throws NotSupportedException.
        /// </summary>
        private void ExportStaticMesh(IntPtr instance, IMeshComponent mesh, ulong nodeId, out double[] controlPoints)
        {
            int controlPointLength = mesh.vertices.Length;
            controlPoints = new double[controlPointLength * 4];

            for (var i = 0; i < controlPointLength; i++)
            {
                controlPoints[i * 4] = mesh.vertices[i].X * 100.0;
                controlPoints[i * 4 + 1] = mesh.vertices[i].Y * 100.0;
                controlPoints[i * 4 + 2] = mesh.vertices[i].Z * 100.0;
            }

            if (mesh.triangles == null)
            {
                throw new NotSupportedException("Meshes without triangles cannot be exported.");
            }

            //Export triangle mesh
            NativeMethods.CloneAnimator_CreateTriangleMeshAtNode(instance, controlPointLength, controlPoints,
                mesh.triangles.Length / 3, mesh.triangles, nodeId);

            //Export normals & uv's
            ExportMeshNormals(instance, nodeId, mesh);
            ExportMeshUVs(instance, nodeId, mesh);
        }

        /// <summary>
        /// Marks every bone node of the mesh as a skeleton node. The default is a limb node of size
        /// 100, and an FBXSkeletonBoneComponent can change the type; only LIMB and LIMB_NODE also
        /// take its size.
        /// </summary>
        private bool ExportSkeleton(IntPtr instance, IMeshComponent meshComponent)
        {
            // There is nothing to export
            if (meshComponent.bones == null) return false;

            foreach (TransformComponent bone in meshComponent.bones)
            {
                Entity e = bone.entity;

                FbxSkeleton_EType skeletonType = FbxSkeleton_EType.eLimbNode;
                float size = 100;

                if (e.TryGetComponent<FBXSkeletonBoneComponent>(out var skeletonBone))
                {
                    switch (skeletonBone.SkeletonBoneType)
                    {
                        case FBXSkeletonBoneType.ROOT:
                            skeletonType = FbxSkeleton_EType.eRoot;
                            break;
                        case FBXSkeletonBoneType.LIMB:
                            skeletonType = FbxSkeleton_EType.eLimb;
                            size = skeletonBone.Size;
                            break;
                        case FBXSkeletonBoneType.LIMB_NODE:
                            skeletonType = FbxSkeleton_EType.eLimbNode;
                            size = skeletonBone.Size;
                            break;
                        case FBXSkeletonBoneType.EFFECTOR:
                            skeletonType = FbxSkeleton_EType.eEffector;
                            break;
                    }
                }

                NativeMethods.CloneAnimator_SetSkeletonAtNode(instance, GetMappedEntityId(e), skeletonType, size);
            }

            return true;
        }

        /// <summary>
        /// True for the MannyUE5 and MannequinUE4 targets; CreateNodes and AddFrame then wrap their
        /// pass in the hips alignment.
        /// </summary>
        private bool _useUnrealEngineRootAlignment => ExportTask.Options.SkeletonTarget is ExportSkeletonTarget.MannyUE5
            or ExportSkeletonTarget.MannequinUE4;

        /// <summary>
        /// Applies only to a humanoid whose Hips bone is mapped. The hips' parent is rotated -90
        /// degrees about X, and the hips get a +90 degree X rotation in front of their own with
        /// their position remapped. Both transforms are backed up first so
        /// EndUnrealEngineRootAlignment can undo the change.
        /// </summary>
        private void BeginUnrealEngineRootAlignment(Entity rootEntity)
        {
            // Only humanoids with a mapped Hips bone are aligned; the hips and hips parent
            // transforms are backed up before they change.
            if (rootEntity.TryGetComponent(out HumanoidComponent humanoidComponent) &&
                humanoidComponent.GetBoneEntity(HumanBodyBone.Hips)?.transform is TransformComponent rootBone)
            {
                //First handle the parent and backup
               _rootTransformReference = rootBone.parent;
               (_cachedRootTransformValues.Item1, _cachedRootTransformValues.Item2) =
                   (_rootTransformReference.localPosition, _rootTransformReference.localRotation);

               _rootTransformReference.localRotation *= Quaternion.CreateFromYawPitchRoll(0, -90f * Mathf.Deg2Rad, 0);
               
               //Then handle the actual bone reference
               _rootBoneReference = rootBone;
               _cachedRootBoneValues = (rootBone.localPosition, rootBone.localRotation);
               Vector3 tempPosition = rootBone.localPosition;
               // The position swap (x, y, z) to (x, -z, y) rotates the offset to match; (0, 1,
               // 0.2) becomes (0, -0.2, 1).
               rootBone.localPosition = new Vector3(tempPosition.X, -tempPosition.Z,
                   tempPosition.Y);
               rootBone.localRotation = Quaternion.CreateFromYawPitchRoll(0, 90f * Mathf.Deg2Rad, 0) *
                                        rootBone.localRotation;
            }
        }

        /// <summary>
        /// Restores the hips and then their parent, and clears both references, so a second call
        /// without a new Begin changes nothing.
        /// </summary>
        private void EndUnrealEngineRootAlignment()
        {
            // Restores the hips and hips parent from the backup; without a prior Begin this does nothing.
            if (_rootBoneReference != null)
            {
                (_rootBoneReference.localPosition, _rootBoneReference.localRotation) = _cachedRootBoneValues;
                _rootBoneReference = null;
            }
            if (_rootTransformReference == null) return;
            (_rootTransformReference.localPosition,  _rootTransformReference.localRotation) = _cachedRootTransformValues;
            _rootTransformReference = null;
        }

        /// <summary>
        /// Flattens the bone weights into per-bone runs and hands them to the native side with the
        /// bone node ids in bone order.
        /// </summary>
        private void ExportSkin(IntPtr instance, ulong nodeId, IMeshComponent skinnedMesh)
        {
            GetVertexWeightMapping(skinnedMesh, out ulong[] boneNodeNames, out int[] weightCounts,
                out int[] controlPointIndices, out double[] weights);

            NativeMethods.CloneAnimator_AppendSkinningToMeshAtNode(instance, nodeId, boneNodeNames.Length, boneNodeNames,
                null, weightCounts, controlPointIndices, weights);
        }

        /// <summary>
        /// Uses the mesh's stored bind-pose snapshot only when it has entries and every node in it
        /// maps to a created node. Otherwise the bone nodes are posed from the bind matrices and a
        /// bind pose is built from the bones.
        /// </summary>
        private void ExportBindPose(IntPtr fbxScene, ulong nodeId, IMeshComponent skinnedMesh)
        {
            var bindPose = skinnedMesh.BindPoseSnapshot;
            var bindPoseCount = bindPose?.GetCount() ?? 0;
            
            //User defined a bindPose, use this instead of reconstructing it from FBX bones.
            var missingNodes = Enumerable.Range(0, bindPoseCount).Select((i) => GetMappedEntityId(bindPose!.GetNodeGuid(i)));
            // missingNodes is a lazy query; Count runs the id lookup for every snapshot entry.
            int numMissingNodes = missingNodes.Count(e => e == 0);
            
            // If not all nodes are mapped, we'll simply ignore the snapshot until we find a better solution.
            if (bindPoseCount > 0 && numMissingNodes <= 0)
            {
                // Creates a pose named after the mesh's entity, with the flag set to true. Each
                // snapshot matrix is flattened into the 16-double buffer that is reused for every
                // entry.
                int fbxPoseIndex = NativeMethods.CloneAnimator_CreatePose(fbxScene, (skinnedMesh as MeshBaseComponent).entity.name, true);
                double[] transform = new double[16];
                
                for (int poseIndex = 0; poseIndex < bindPoseCount; poseIndex++)
                {
                    var nodeEntityId = GetMappedEntityId(bindPose!.GetNodeGuid(poseIndex));
                    bindPose.GetMatrixFlatten(poseIndex, transform);
                    NativeMethods.CloneAnimator_AddPoseTransform(fbxScene, fbxPoseIndex, nodeEntityId, transform);
                }
            }
            else
            {
                PoseFBXBonesToSkinningTransformation(fbxScene, (skinnedMesh as MeshBaseComponent).entity, skinnedMesh);
                NativeMethods.CloneAnimator_CreateBindPoseForMesh(fbxScene, nodeId, skinnedMesh.bones.Length,
                    ConvertBonesToNames(skinnedMesh.bones));
            }
        }

        /// <summary>
        /// Sets each bone's node transform to its local bind transform, derived from the mesh's
        /// bind matrices relative to the mesh node's world matrix. Bones whose parent is outside
        /// the bone list take the parent from another skinned mesh's bind pose when one lists it,
        /// else from the parent's current transform.
        /// </summary>
        private void PoseFBXBonesToSkinningTransformation(IntPtr fbxScene, Entity meshNode, IMeshComponent skinnedMesh)
        {
            // The matrices we passed down as bind poses will be ignored, we need to compute them ourselves

            //First, calculate the parents for all the bones
            Dictionary<TransformComponent, TransformComponent> boneIndexToBoneParent = new Dictionary<TransformComponent, TransformComponent>();
            // Only bones whose parent is not itself a bone of this mesh are recorded; those need
            // the fallback parent lookup below.
            for (int boneIndex = 0; boneIndex < skinnedMesh.bones.Length; boneIndex++)
            {
                if (!skinnedMesh.bones.Contains(skinnedMesh.bones[boneIndex].parent))
                {
                    boneIndexToBoneParent.Add(skinnedMesh.bones[boneIndex], skinnedMesh.bones[boneIndex].parent);
                }
            }

            if (ExportTask.Verbose)
            {
                foreach (var pair in boneIndexToBoneParent)
                {
                    logger.Information($"{pair.Value.entity.name}, pos={pair.Value.localPosition}, " +
                        $"rot={pair.Value.localRotation.ToEuler()}, scale={pair.Value.localScale}");
                }
            }

            // Defaults to the world matrix of the root bone's parent; a given meshNode replaces
            // it.
            var meshNodeWorldMatrix = (skinnedMesh as MeshBaseComponent).rootBone.parent.localToWorldMatrix;
            if (meshNode != null)
            {
                meshNodeWorldMatrix = meshNode.transform.localToWorldMatrix;
            }

            // A singular mesh matrix aborts after logging, leaving the bone nodes unposed; this
            // returns without throwing.
            if (!Matrix4x4.Invert(meshNodeWorldMatrix, out Matrix4x4 meshNodeWorldMatrixInv))
            {
                logger.Error("Cannot invert mesh transform matrix, aborting skinning mesh export.");
                return;
            }

            if (Matrix4x4.Decompose(Matrix4x4.Transpose(meshNodeWorldMatrixInv), out Vector3 scale, out Quaternion rotation,
                    out Vector3 pos) && ExportTask.Verbose)
            {
                logger.Information($"{meshNode.name}, WORLD, pos={pos}, " +
                    $"rot={rotation.ToEuler()}, scale={scale}");
            }

            if (Matrix4x4.Decompose(Matrix4x4.Transpose(meshNodeWorldMatrix), out scale, out rotation,
                    out pos) && ExportTask.Verbose)
            {
                logger.Information($"{meshNode.name}, LOCAL, pos={pos}, " +
                    $"rot={rotation.ToEuler()}, scale={scale}");
            }




            Dictionary<TransformComponent, Matrix4x4> localTPoseMatrixPerBoneNoMeshNode = new Dictionary<TransformComponent, Matrix4x4>();
            Dictionary<TransformComponent, Matrix4x4> localTPoseMatrixPerBoneWithMeshNode = new Dictionary<TransformComponent, Matrix4x4>();


            for (int boneIndex = 0; boneIndex < skinnedMesh.bones.Length; boneIndex++)
            {
                TransformComponent bone = skinnedMesh.bones[boneIndex];
                Matrix4x4 bindPose = skinnedMesh.bindPoses[boneIndex];
                // Expresses the bind matrix relative to the mesh node. Its inverse gives the
                // bone's transform in the mesh space, and the matrix itself serves as the parent
                // factor for child bones.
                Matrix4x4 bindPoseLocalToWorld = bindPose * meshNodeWorldMatrixInv;

                if (!Matrix4x4.Invert(bindPoseLocalToWorld, out Matrix4x4 bindPoseLocalToWorldInv))
                {
                    throw new Exception($"Cannot invert local bone matrix");
                }
                
                localTPoseMatrixPerBoneNoMeshNode[bone] = bindPoseLocalToWorldInv;
                localTPoseMatrixPerBoneWithMeshNode[bone] = bindPoseLocalToWorld;
            }

            //Then handle all the bindPoses
            for (int boneIndex = 0; boneIndex < skinnedMesh.bones.Length; boneIndex++)
            {
                TransformComponent bone = skinnedMesh.bones[boneIndex];
                Matrix4x4 shadowMatrixGlobal = localTPoseMatrixPerBoneNoMeshNode[bone];

                //In case there is a pare bone registered in the skinned mesh we can use that bone binding to calculate this bone's correct local bind pose.
                if (skinnedMesh.bones.Contains(bone.parent))
                {
                    // A bone whose parent is in the list combines the parent's bind matrix with
                    // its own inverted bind matrix to get its local transform.
                    shadowMatrixGlobal = localTPoseMatrixPerBoneWithMeshNode[skinnedMesh.bones.First(x => (x == bone.parent))] * shadowMatrixGlobal;
                }
                else
                {
                    // Other skinned meshes under the same root are searched, and the first one
                    // listing the external parent as a bone supplies that parent's bind matrix.
                    var handledException = false;
                    foreach (var entity in new AllEntitiesInHierarchyEnumerable(meshNode.root))
                    {
                        
                        if (entity.TryGetComponentWithInterface<IMeshComponent>(out IMeshComponent otherMesh) && otherMesh != skinnedMesh && otherMesh.IsSkinnedMesh)
                        {
                            //Other skinned mesh

                            for (var i = 0; i < otherMesh.bones.Length; i++)
                            {
                                if (otherMesh.bones[i] == boneIndexToBoneParent[bone])
                                {
                                    //Found correct bone in this mesh.
                                    handledException = true;
                                    shadowMatrixGlobal =  otherMesh.bindPoses[i] * meshNodeWorldMatrixInv * shadowMatrixGlobal;
                                    break;
                                }
                            }
                            if (handledException) break;
                        }
                    }
                    if (!handledException)
                    {
                        // With no bind matrix for the parent anywhere, its current
                        // worldToLocalMatrix is used.
                        shadowMatrixGlobal = boneIndexToBoneParent[bone].worldToLocalMatrix * shadowMatrixGlobal;
                    }
                }

                // The matrix is transposed before Decompose, which reads translation from the last
                // row. A matrix that cannot be decomposed throws.
                if (!Matrix4x4.Decompose(Matrix4x4.Transpose(shadowMatrixGlobal), out scale, out rotation,
                        out pos))
                {
                    throw new Exception("Cannot decompose local bone matrix");
                }

                if (ExportTask.Verbose)
                {
                    logger.Information($"{bone.entity.name}, LOCAL, pos={pos}, rot={rotation.ToEuler()}, " +
                        $"scale={scale}");
                }

                // Position, rotation and scale go through the helper conversions to the native
                // node transform.
                NativeMethods.CloneAnimator_SetNodeTransform(fbxScene, GetMappedEntityId(bone.entity.guid),
                    FBXExporterHelper.PositionToDouble(pos), FBXExporterHelper.QRotationToDouble(rotation),
                    FBXExporterHelper.ScaleToDouble(scale));
            }
        }

        /// <summary>
        /// Writes one material index per polygon into a new element on layer 0, using
        /// direct-by-index references. It then creates and attaches each non-null material to the
        /// node in list order; a null or empty list writes nothing.
        /// </summary>
        private void ExportMaterials(IntPtr nodePtr, IntPtr meshPtr, List<MaterialComponent> materialComponents, IMeshComponent meshComponent)
        {
            if (materialComponents == null)
                return;
            if (materialComponents.Count <= 0) return;

            //set material layer elements
            IntPtr layerElement = NativeMethods.ExposeMesh_NewLayerElementMaterial(meshPtr, "MaterialIndices");
            NativeMethods.ExposeElementMaterial_SetMappingMode(layerElement, FbxLayerElement_EMappingMode.eByPolygon);
            NativeMethods.ExposeElementMaterial_SetReferenceMode(layerElement,
                FbxLayerElement_EReferenceMode.eIndexToDirect);

            var layer = NativeMethods.ExposeMesh_GetLayerAt(meshPtr, 0);
            NativeMethods.ExposeLayer_SetMaterials(layer, layerElement);

            foreach (var item in meshComponent.materialIndices)
            {
                NativeMethods.ExposeElementMaterial_AddToIndexArray(layerElement, item);
            }

            //export materials
            foreach (var materialComponent in materialComponents)
            {
                if (materialComponent == null)
                    continue;
                ExportMaterialToInformationToSdk(materialComponent, meshPtr, nodePtr);
            }
        }

        /// <summary>
        /// Creation, property setup, textures and binding to the node happen in this order for each
        /// material.
        /// </summary>
        private void ExportMaterialToInformationToSdk(MaterialComponent materialComponent, IntPtr meshPtr, nint nodePtr)
        {
            // Create the material so that it can be tied to a mesh.
            IntPtr materialPtr = CreateFbxMaterial(materialComponent);

            //populate the material with textures.
            PopulateMaterialData(materialComponent, materialPtr);
            SetFileTexture(exposedScene, materialPtr, nodePtr, materialComponent, ExportTask);

            //bind material to mesh
            NativeMethods.ExposeNode_AddMaterial(nodePtr, materialPtr);
        }

        protected override string GetFileExtension() => ".fbx";

        /// <summary>
        /// Pivot animation is converted at the export framerate first, with the options deciding
        /// whether constant keys are reduced. The file is written with the extension stripped, so
        /// "out/clip.fbx" is passed as "out/clip". A false result from the export throws
        /// IOException.
        /// </summary>
        protected override void SaveToFile(string filePath)
        {
            // Pivot animation is converted at the export framerate before writing; constant keys
            // are reduced when the options ask for it.
            NativeMethods.CloneAnimator_ConvertPivotAnimation(exporterInstance, ExportTask.Options.Framerate, ExportTask.Options.UseConstKeyReducer);

            bool success = NativeMethods.CloneAnimator_Export(exporterInstance, (int)ExportTask.Options.FbxFileFormat, Path.ChangeExtension(filePath, null),
                ExportTask.Options.FbxFileVersion.ToString(), false, false, false, (int)ExportTask.Options.Framerate,
                ExportTask.Options.EmbedTextures);

            //We unfortunately have to change the fileName to not include the file extension here, since the FBXSDK always adds it to the file. Not sure if this is a bug?

            if (!success)
                throw new IOException("Failed to save file " + ExportTask.FileName + ".fbx to path " + ExportTask.ExportDirectory);
            if (ExportTask.Verbose) LogStdOut(logger, exposedScene);
        }

        /// <summary>
        /// Creates a Lambert or Phong material.
        /// Returns IntPtr.Zero for any other material.
        /// </summary>
        /// <param name="materialComponent"></param>
        /// <returns></returns>
        private IntPtr CreateFbxMaterial(MaterialComponent materialComponent)
        {
            // Lambert is checked before Phong, so a component flagged as both becomes a Lambert
            // material.
            if (materialComponent.isLambert)
            {
                return NativeMethods.ExposeSurfaceMaterialLambert_New(exposedScene, materialComponent.name);
            }

            if (materialComponent.isPhong)
            {
                return NativeMethods.ExposeSurfaceMaterialPhong_New(exposedScene, materialComponent.name);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Copies colors and factors to the native material; Phong materials also get specular and
        /// reflection values. specularFactor sets both shininess and the specular factor, and
        /// reflection is set only when it is not null.
        /// </summary>
        private static void PopulateMaterialData(MaterialComponent materialComponent, IntPtr materialPtr)
        {
            if (materialComponent.isLambert)
            {
                NativeMethods.ExposeSurfaceMaterialLambert_SetAmbient(materialPtr, FBXExporterHelper.ToFbxColor(materialComponent.ambientColor));
                NativeMethods.ExposeSurfaceMaterialLambert_SetDiffuse(materialPtr, FBXExporterHelper.ToFbxColor(materialComponent.diffuseColor));
                NativeMethods.ExposeSurfaceMaterialLambert_SetEmissive(materialPtr, FBXExporterHelper.ToFbxColor(materialComponent.emissiveColor));
                NativeMethods.ExposeSurfaceMaterialLambert_SetTransparencyFactor(materialPtr, materialComponent.transparencyFactor);
            }
            else if (materialComponent.isPhong)
            {
                NativeMethods.ExposeSurfaceMaterialPhong_SetAmbient(materialPtr, FBXExporterHelper.ToFbxColor(materialComponent.ambientColor));
                NativeMethods.ExposeSurfaceMaterialPhong_SetDiffuse(materialPtr, FBXExporterHelper.ToFbxColor(materialComponent.diffuseColor));
                NativeMethods.ExposeSurfaceMaterialPhong_SetEmissive(materialPtr, FBXExporterHelper.ToFbxColor(materialComponent.emissiveColor));
                NativeMethods.ExposeSurfaceMaterialPhong_SetSpecular(materialPtr, FBXExporterHelper.ToFbxColor(materialComponent.specularColor));
                if (materialComponent.reflection != null)
                {
                    NativeMethods.ExposeSurfaceMaterialPhong_SetReflection(materialPtr, materialComponent.reflection);
                }
                NativeMethods.ExposeSurfaceMaterialPhong_SetTransparencyFactor(materialPtr, materialComponent.transparencyFactor);
                NativeMethods.ExposeSurfaceMaterialPhong_SetShininess(materialPtr, materialComponent.specularFactor);
                NativeMethods.ExposeSurfaceMaterialPhong_SetSpecularFactor(materialPtr, materialComponent.specularFactor);
                NativeMethods.ExposeSurfaceMaterialPhong_SetReflectionFactor(materialPtr,
                    materialComponent.reflectionFactor);
            }
        }

        /// <summary>
        /// Goes through every texture type, skipping types the material lacks and files missing on
        /// disk. For each remaining texture it sets the node's shading mode to textured, creates a
        /// file texture and binds it to the matching material slot.
        /// </summary>
        private void SetFileTexture(IntPtr exposedScene, IntPtr materialPtr, nint nodePtr, MaterialComponent materialComponent, ExportTask exportTask)
        {
            var embedSupport = false;
            foreach (var type in new TextureTypeEnumerator())
            {
                if (!materialComponent.textures.TryGetValue(type, out var texture))
                    continue;
                if (!File.Exists(texture.pathToFile))
                    continue;

                if (!embedSupport)
                {
                    NativeMethods.SetShadingMode(nodePtr, FbxNode_EShadingMode.eTextureShading);
                }

                IntPtr fileTexturePtr = SetUpFileTexture(exposedScene, type, texture.pathToFile, exportTask);
                MapTextureToAPIFunction(materialPtr, fileTexturePtr, materialComponent.isPhong, materialComponent.isLambert, type);
            }
        }

        /// <summary>
        /// Creates texture data for use.
        /// </summary>
        /// <param name="scene"></param>
        /// <param name="type"></param>
        /// <param name="texturePath"></param>
        /// <param name="exportTask"></param>
        /// <returns></returns>
        public IntPtr SetUpFileTexture(IntPtr scene, TextureType type, string texturePath, ExportTask exportTask)
        {
            // Embedded textures keep their source path. Otherwise the file is copied next to the
            // export and the texture refers to the copy by a relative path.
            var texturePathToUse = (exportTask.Options.EmbedTextures)
                ? texturePath
                : CopyTexture(texturePath, exportTask);

            // The texture is named after its type, mapped by UV without swapping, with zero
            // translation and rotation and unit scale.
            IntPtr fileTexturePtr = NativeMethods.ExposeFbxFileTexture_New(scene, type.ToString());
            NativeMethods.ExposeFbxFileTexture_SetFileName(fileTexturePtr, texturePathToUse);
            NativeMethods.ExposeFbxFileTexture_SetTextureUse(fileTexturePtr, FbxTexture_ETextureUse.eStandard);
            NativeMethods.ExposeFbxFileTexture_SetMappingType(fileTexturePtr, FbxTexture_EMappingType.eUV);
            NativeMethods.ExposeFbxFileTexture_SetMaterialUse(fileTexturePtr, FbxFileTexture_EMaterialUse.eModelMaterial);
            NativeMethods.ExposeFbxFileTexture_SetSwapUV(fileTexturePtr, false);
            NativeMethods.ExposeFbxFileTexture_SetTranslation(fileTexturePtr, new float[2] { 0, 0 });
            NativeMethods.ExposeFbxFileTexture_SetScale(fileTexturePtr, new float[2] { 1, 1 });
            NativeMethods.ExposeFbxFileTexture_SetRotation(fileTexturePtr, new float[2] { 0, 0 });
            return fileTexturePtr;
        }


        /// <summary>
        /// Copies a texture into a folder named after the export file with an .fbm extension;
        /// Directory.CreateDirectory does nothing if it already exists. For FileName "hero.fbx" and
        /// texture "C:/t/skin.png" it copies to ExportDirectory/hero.fbm/skin.png and returns
        /// "./hero.fbm/skin.png".
        /// </summary>
        private static string CopyTexture(string texturePath, ExportTask exportTask)
        {
            string destinationDirectory = Path.GetFullPath(exportTask.ExportDirectory);

            string textureFileName = Path.GetFileName(texturePath);

            string folderName = Path.ChangeExtension(exportTask.FileName, ".fbm");
            Directory.CreateDirectory(Path.Combine(destinationDirectory, folderName));
            string destinationPath = Path.Combine(destinationDirectory, folderName, textureFileName);
            IOHelper.Copy(texturePath, destinationPath, true);
            return "./" + folderName + "/" + textureFileName;
        }

        /// <summary>
        /// Binds a texture to the material slot for its type, passing both material flags to the
        /// native call.
        /// </summary>
        public static void MapTextureToAPIFunction(IntPtr surfaceMaterialPtr, IntPtr texturePtr, bool isPhong, bool isLambert, TextureType type)
        {
            switch (type)
            {
                case TextureType.BaseMap:
                    NativeMethods.ExposeSurfMat_SetBaseTexture(surfaceMaterialPtr, texturePtr, isPhong, isLambert);
                    break;
                case TextureType.EmissionMap:
                    NativeMethods.ExposeSurfMat_SetEmissiveTexture(surfaceMaterialPtr, texturePtr, isPhong, isLambert);

                    break;
                case TextureType.NormalMap:
                    NativeMethods.ExposeSurfMat_SetNormalTexture(surfaceMaterialPtr, texturePtr, isPhong, isLambert);
                    break;
                // Height maps are bound to the specular slot.
                case TextureType.HeightMap:
                    NativeMethods.ExposeSurfMat_SetSpecularTexture(surfaceMaterialPtr, texturePtr, isPhong, isLambert);
                    break;
                // Any other texture type throws, which aborts the material export of
                // SetFileTexture when such a texture exists on disk.
                default:
                    throw new Exception("This texture type is not mapped to an API function");
            }
        }

        /// <summary>
        /// Writes normals unscaled, with four doubles per normal and a zero pad. A null or empty
        /// normal array writes nothing.
        /// </summary>
        private void ExportMeshNormals(IntPtr instance, ulong nodeId, IMeshComponent mesh)
        {
            int[] triangles = mesh.triangles;
            int vertexCount = triangles.Length;
            Vector3[] normals = mesh.normals;
            if (normals == null || normals.Length == 0) return;

            // As in AddShape, a normal count equal to the triangle index count selects per polygon
            // vertex mapping, and any other count maps one normal per control point.
            bool useTriangles = normals.Length == vertexCount;
            if (useTriangles)
            {
                var normalsArr = new double[vertexCount * 4]; //x y z and pad

                for (var i = 0; i < vertexCount; i++)
                {
                    normalsArr[i * 4] = normals[i].X;
                    normalsArr[i * 4 + 1] = normals[i].Y;
                    normalsArr[i * 4 + 2] = normals[i].Z;
                }

                NativeMethods.CloneAnimator_AppendNormalsToMeshAtNode(instance, nodeId, FbxLayerElement_EMappingMode.eByPolygonVertex,
                    FbxLayerElement_EReferenceMode.eDirect, vertexCount, normalsArr, null);
            }
            else
            {
                int vertsCount = normals.Length;
                var normalsArr = new double[vertsCount * 4];

                for (var i = 0; i < vertsCount; i++)
                {
                    normalsArr[i * 4] = normals[i].X;
                    normalsArr[i * 4 + 1] = normals[i].Y;
                    normalsArr[i * 4 + 2] = normals[i].Z;
                }

                NativeMethods.CloneAnimator_AppendNormalsToMeshAtNode(instance, nodeId, FbxLayerElement_EMappingMode.eByControlPoint,
                    FbxLayerElement_EReferenceMode.eDirect, vertsCount, normalsArr, null);
            }
        }

        /// <summary>
        /// Writes UVs as two doubles each and chooses the mapping like the normals: per polygon
        /// vertex when there is one UV per triangle index, otherwise per control point. A null or
        /// empty UV array writes nothing.
        /// </summary>
        private void ExportMeshUVs(IntPtr instance, ulong nodeId, IMeshComponent meshComponent)
        {
            int[] triangles = meshComponent.triangles;
            int vertexCount = triangles.Length;
            Vector2[] uvs = meshComponent.uv;
            if (uvs == null || uvs.Length == 0) return;

            bool useTriangles = uvs.Length == vertexCount;
            if (useTriangles)
            {
                var uvsArray = new double[vertexCount * 2];

                for (uint i = 0; i < vertexCount; i++)
                {
                    uvsArray[i * 2] = uvs[i].X;
                    uvsArray[i * 2 + 1] = uvs[i].Y;
                }

                NativeMethods.CloneAnimator_AppendUVToMeshAtNode(instance, nodeId, FbxLayerElement_EMappingMode.eByPolygonVertex,
                    FbxLayerElement_EReferenceMode.eDirect, uvsArray.Length / 2, uvsArray, null);
            }
            else
            {
                var uvsArray = new double[uvs.Length * 2];

                for (uint i = 0; i < uvs.Length; i++)
                {
                    uvsArray[i * 2] = uvs[i].X;
                    uvsArray[i * 2 + 1] = uvs[i].Y;
                }

                NativeMethods.CloneAnimator_AppendUVToMeshAtNode(instance, nodeId, FbxLayerElement_EMappingMode.eByControlPoint,
                    FbxLayerElement_EReferenceMode.eDirect, uvsArray.Length / 2, uvsArray, null);
            }
        }

        /// <summary>
        /// For fbx control points must be unique over all frames.
        /// Dictionary holds a mapping to individual vertices to control points.
        /// We can reduce control points when a mesh has triangles (We want to share control points between faces.)
        /// </summary>
        /// <param name="vertices"></param>
        /// <param name="vertexIndexToControlPointIndexMap"></param>
        /// <returns></returns>
        private double[] ConvertVerticesToUniqueControlPoints(Vector3[] vertices, IMeshComponent meshComponent, out Dictionary<int, int> vertexIndexToControlPointIndexMap)
        {
            var count = 0;
            var data = new double[vertices.Length * 4]; //x y z and pad <-- originally from an FBX sdk sample
            vertexIndexToControlPointIndexMap = new Dictionary<int, int>();
            var controlPointHash = new Dictionary<Vector3, int>();

            var uniqueVertices = new List<int>();
            var seenVertices = new HashSet<Vector3>();

            //Triangles defined, we can share.
            if (meshComponent.triangles != null)
            {
                int maxIndex = meshComponent.triangles.Max() + 1;
                var controlPoints = new double[maxIndex * 4];

                for (var i = 0; i < vertices.Length; i++)
                {
                    int triangle = meshComponent.triangles[i];
                    Vector3 controlPoint = vertices[i];
                    if (controlPointHash.ContainsKey(controlPoint))
                    {
                        vertexIndexToControlPointIndexMap[i] = controlPointHash[controlPoint];
                    }
                    else
                    {
                        controlPointHash[controlPoint] = controlPointHash.Count;
                        vertexIndexToControlPointIndexMap[i] = triangle;
                        int startIndex = triangle * 4;
                        controlPoints[startIndex] = controlPoint.X * 100f;
                        controlPoints[startIndex + 1] = controlPoint.Y * 100f;
                        controlPoints[startIndex + 2] = controlPoint.Z * 100f;
                    }
                }

                return controlPoints;
            }


            //We have to export duplicate vertices
            for (var i = 0; i < vertices.Length; i++)
            {
                Vector3 controlPoint = vertices[i];
                if (controlPointHash.ContainsKey(controlPoint))
                {
                    vertexIndexToControlPointIndexMap[i] = controlPointHash[controlPoint];
                }
                else
                {
                    int index = controlPointHash.Count;
                    controlPointHash[controlPoint] = index;
                    vertexIndexToControlPointIndexMap[i] = index;

                    uniqueVertices.Add(i);

                    //Create data for native
                    data[count] = controlPoint.X * 100.0;
                    data[count + 1] = controlPoint.Y * 100.0;
                    data[count + 2] = controlPoint.Z * 100.0;
                    count += 4;
                }
            }

            Array.Resize(ref data, count);
            return data;
        }

        /// <summary>
        /// Produces the flat per-bone layout the native skinning call expects. weightCounts[i] says
        /// how many consecutive entries of controlPointIndex and weights belong to bone i. With
        /// bone 0 weighting vertices 0 and 1 and bone 1 weighting vertex 1, the result is counts
        /// [2, 1], indices [0, 1, 1] and matching weights.
        /// </summary>
        private void GetVertexWeightMapping(IMeshComponent skinnedMesh, out ulong[] boneNodeNames,
            out int[] weightCounts, out int[] controlPointIndex, out double[] weights)
        {
            TransformComponent[] bones = skinnedMesh.bones;

            //We have to store all bone weights & control points in seperate arrays

            //Track how many weights each bone has
            var boneIndexToWeightCount = new Dictionary<int, int>();

            //Track actual weights for each bone
            var boneIndexToWeights = new Dictionary<int, List<double>>();
            //Track vertices/control points for each bone
            var boneIndexToControlPointIdx = new Dictionary<int, List<int>>();


            // Every bone starts with an empty entry, so bones without weights still get a count of
            // 0 and keep their position in the output.
            for (var i = 0; i < bones.Length; i++)
            {
                boneIndexToWeightCount[i] = 0;
                boneIndexToWeights[i] = new List<double>();
                boneIndexToControlPointIdx[i] = new List<int>();
            }

            boneNodeNames = ConvertBonesToNames(bones);

            // Four-slot boneWeights are preferred when present; otherwise the variable-length
            // boneWeights1 are read.
            if (skinnedMesh.boneWeights != null && skinnedMesh.boneWeights.Length > 0)
            {
                BoneWeight[] skinnedMeshBoneWeights = skinnedMesh.boneWeights;
                WeightMappingHandleBoneWeights(bones.Length, skinnedMeshBoneWeights, boneIndexToWeightCount,
                    boneIndexToWeights, boneIndexToControlPointIdx);
            }
            else
            {
                BoneWeight1[] skinnedMeshBoneWeight1s = skinnedMesh.boneWeights1;
                WeightMappingHandleBoneWeights1(bones.Length, skinnedMeshBoneWeight1s, boneIndexToWeightCount,
                    boneIndexToWeights, boneIndexToControlPointIdx);
            }

            //trigger the sdk function SetControlPointWeights for each bone
            weightCounts = new int[bones.Length];
            // Concatenating per bone in index order makes each bone's run follow the previous one,
            // matching weightCounts.
            List<int> controlPointIndexList = new List<int>();
            List<double> weightsList = new List<double>();

            // Track how many weights exist for each bone
            for (var i = 0; i < bones.Length; i++)
            {
                weightCounts[i] = boneIndexToWeightCount[i];
                controlPointIndexList.AddRange(boneIndexToControlPointIdx[i]);
                weightsList.AddRange(boneIndexToWeights[i]);
            }

            controlPointIndex = controlPointIndexList.ToArray();
            weights = weightsList.ToArray();
        }

        /// <summary>
        /// Each entry holds up to four bone and weight pairs for the vertex at the same index, and
        /// that index becomes the control point index. The index and weight arrays are reused for
        /// every vertex.
        /// </summary>
        private void WeightMappingHandleBoneWeights(int bonesLength, BoneWeight[] boneWeights,
            Dictionary<int, int> boneIndexToWeightCount,
            Dictionary<int, List<double>> boneIndexToWeights, Dictionary<int, List<int>> boneIndexToControlPointIdx)
        {
            var boneWeightPerIndexDone = new HashSet<int>();
            var indices = new int[4];
            var weightsUnpacked = new float[4];

            for (var i = 0; i < boneWeights.Length; i++)
            {
                var index = i;
                if (boneWeightPerIndexDone.Contains(index))
                    continue; //Already set this bone index, ignore.

                boneWeightPerIndexDone.Add(index);
                indices[0] = boneWeights[i].boneIndex0;
                indices[1] = boneWeights[i].boneIndex1;
                indices[2] = boneWeights[i].boneIndex2;
                indices[3] = boneWeights[i].boneIndex3;
                weightsUnpacked[0] = boneWeights[i].weight0;
                weightsUnpacked[1] = boneWeights[i].weight1;
                weightsUnpacked[2] = boneWeights[i].weight2;
                weightsUnpacked[3] = boneWeights[i].weight3;

                for (var boneIndex = 0; boneIndex < indices.Length; boneIndex++)
                {
                    // Zero or negative weights are dropped, so unused slots never add entries.
                    if (weightsUnpacked[boneIndex] <= 0) continue;

                    // A positive weight pointing past the bone list throws.
                    if (bonesLength <= indices[boneIndex])
                    {
                        throw new Exception("No such bone with given index.");
                    }

                    boneIndexToWeightCount[indices[boneIndex]] += 1;
                    boneIndexToWeights[indices[boneIndex]].Add(weightsUnpacked[boneIndex]);
                    boneIndexToControlPointIdx[indices[boneIndex]].Add(index);
                }
            }
        }

        /// <summary>
        /// Same distribution as the four-slot variant, but each vertex may list any number of bone
        /// and weight pairs.
        /// </summary>
        private void WeightMappingHandleBoneWeights1(int bonesLength, BoneWeight1[] boneWeights1,
            Dictionary<int, int> boneIndexToWeightCount,
            Dictionary<int, List<double>> boneIndexToWeights, Dictionary<int, List<int>> boneIndexToControlPointIdx)
        {
            var boneWeight1PerIndexDone = new HashSet<int>();

            for (var i = 0; i < boneWeights1.Length; i++)
            {
                var index = i;

                if (boneWeight1PerIndexDone.Contains(index))
                    continue; //Already set this bone index, ignore.

                boneWeight1PerIndexDone.Add(index);

                // The arrays are sized by the index count and filled by the weight count.
                var indices = new int[boneWeights1[i].indices.Length];
                var weights = new float[boneWeights1[i].indices.Length];


                for (int j = 0; j < boneWeights1[i].weights.Length; j++)
                {
                    indices[j] = boneWeights1[i].indices[j];
                    weights[j] = boneWeights1[i].weights[j];
                }

                for (var boneIndex = 0; boneIndex < indices.Length; boneIndex++)
                {
                    // As above, only positive weights are recorded, and out-of-range bone indices
                    // throw.
                    if (weights[boneIndex] <= 0) continue;

                    if (bonesLength <= indices[boneIndex])
                    {
                        throw new Exception("No such bone with given index.");
                    }

                    boneIndexToWeightCount[indices[boneIndex]] += 1;
                    boneIndexToWeights[indices[boneIndex]].Add(weights[boneIndex]);
                    boneIndexToControlPointIdx[indices[boneIndex]].Add(index);
                }
            }
        }

        /// <summary>
        /// This merely just converts the bone names to something that FBX SDK would accept
        /// There are some restrictions regarding the naming conventions
        /// </summary>
        /// <param name="bones"></param>
        /// <returns></returns>
        private ulong[] ConvertBonesToNames(TransformComponent[] bones)
        {
            // Returns mapped node ids, not names, in bone order, so position i matches bone index
            // i in the weight data.
            var bonesNames = new ulong[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bonesNames[i] = GetMappedEntityId(bones[i].entity);
            }

            return bonesNames;
        }

        /// <summary>
        /// Matches a single hyphen or space; NodeNameConvension replaces each match with an
        /// underscore.
        /// </summary>
        private static readonly Regex s_nameConvensionPattern = new Regex($"[- ]");

        /// <summary>
        /// Per-entity marker holding the name CreateNode uses for that entity's node;
        /// ApplyHierachyChanges adds it to a single "Root" child.
        /// </summary>
        private class NameReplacementComponent : EntityComponent
        {
            public string ReplacementName { get; set; } = string.Empty;
            public override string FriendlyName => nameof(NameReplacementComponent);
        }
    }
}
