/*
 * Builds an entity World from a glTF model, loaded either from a file path or from a binary GLB
 * stream, using SharpGLTF. Import first walks the default scene's node tree depth first. It
 * creates one entity per node, records each node's logical index against its entity, converts
 * meshes and queues skinned meshes. It then resets local transforms, binds skins once every joint
 * entity exists, and turns each glTF animation into a CharacterClip of linear position, rotation
 * and scale curves. The two fields hold the state of one import and are cleared at its start and
 * at its normal end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using Animation = SharpGLTF.Schema2.Animation;
using Object = System.Object;
using Range = System.Range;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace EntitiesExporters.Importers;

public class GLTFImporter : IImporter<ImportOptions>
{
    public bool IsBinary { get; private set; } = true;

    /// <summary>
    /// Maps a glTF logical node index to the entity built for it. ImportNode fills it; the
    /// transform pass, skin joint lookup and animation channels read it.
    /// </summary>
    Dictionary<int, Entity> mapLogicalIndexToEntity = new Dictionary<int, Entity>();
    /// <summary>
    /// Skinned meshes wait here because a joint may be a node that is visited after the mesh node,
    /// and ConvertSkin needs every joint already in the map.
    /// </summary>
    List<(Entity, Node)>    queueSkinMeshes         = new List<(Entity, Node)>();

    public GLTFImporter(bool isBinary = true)
    {
        IsBinary = isBinary;
    }

    /// <summary>
    /// Runs the synchronous import on the thread pool. The token only makes Import return early
    /// between phases, so cancellation yields a partly built World rather than an exception.
    /// </summary>
    public async Task<World> ReadWorldAsync(string filename, ImportOptions options, CancellationToken token = default)
    {
        return await Task.Run(() => { return ReadWorldSync(filename, options, token); });
    }

    public async Task<World> ReadWorldAsync(MemoryStream stream, ImportOptions options, CancellationToken token = default)
    {
        return await Task.Run(() => { return ReadWorldSync(stream, options, token); });
    }

    public World ReadWorldSync(string filename, ImportOptions options, CancellationToken token = default)
    {
        World     world = new World();
        // Load reads the file through SharpGLTF with default read settings.
        ModelRoot root  = ModelRoot.Load(filename, null);

        Import(world, root, options, token);

        return world;
    }

    public World ReadWorldSync(MemoryStream stream, ImportOptions options, CancellationToken token = default)
    {
        World     world = new World();
        // The stream is always read as a binary GLB container.
        ModelRoot root  = ModelRoot.ReadGLB(stream, null);

        Import(world, root, options, token);

        return world;
    }


    void Clear()
    {
        mapLogicalIndexToEntity.Clear();
        queueSkinMeshes.Clear();
    }

    void Import(World world, ModelRoot inputModel, ImportOptions options, CancellationToken token = default)
    {
        // Clearing first also drops state left by an earlier call that returned early on
        // cancellation, since those returns skip the final Clear.
        Clear();

        AnimatableComponent? animatableComponent = null;

        foreach (Node node in inputModel.DefaultScene.VisualChildren)
        {
            Entity entity = ImportNode(null, node);

            // Every root gets an AnimatableComponent, and the last one is kept as each clip's
            // main target. It stays null when the scene has no roots.
            animatableComponent = entity.AddComponent<AnimatableComponent>();

            world.AddEntityAsRoot(entity);
        }

        // On cancellation the World keeps the entities built so far and no clips are added.
        if(token.IsCancellationRequested) return;

        // Sets each entity's local position, rotation and scale again from its node, now that
        // every entity is in the hierarchy.
        foreach (var kvp in mapLogicalIndexToEntity)
        {
            Node               node           = inputModel.LogicalNodes[kvp.Key];
            TransformComponent transform      = kvp.Value.GetComponent<TransformComponent>();
            AffineTransform    affineTransform = node.LocalTransform;

            transform.SetLocalPosition(affineTransform.Translation);
            transform.SetLocalRotation(affineTransform.Rotation);
            transform.SetLocalScale(affineTransform.Scale);
        }

        if(token.IsCancellationRequested) return;

        // By now the whole tree exists, so every joint index in a skin resolves to an entity.
        foreach ((Entity, Node) pair in queueSkinMeshes)
        {
            ConvertSkin(pair.Item1.GetComponent<MeshComponent>(), pair.Item2);
        }

        if(token.IsCancellationRequested) return;

        foreach (Animation animation in inputModel.LogicalAnimations)
        {
            // One clip is made per glTF animation and named after it.
            CharacterClip chClip = new CharacterClip() { name = animation.Name };

            TimeActionInstanceLayer layer = chClip.AddTimeActionLayerWithTarget(animation.Name, animatableComponent);

            TimeAction action = layer.typedAction;

            foreach (var kvp in mapLogicalIndexToEntity)
            {
                Node               node           = inputModel.LogicalNodes[kvp.Key];
                TransformComponent transform      = kvp.Value.GetComponent<TransformComponent>();
                // Paths are relative to the AnimatableComponent of the node's own root. A root
                // other than the main target is reached through a reference keyed by its guid.
                AnimatableComponent rootAnimatable = kvp.Value.root.GetComponent<AnimatableComponent>();
                string             reference      = rootAnimatable == animatableComponent ? "*MainTarget*" : action.AddOrEditReference(rootAnimatable.guid.ToString(), rootAnimatable).Key;
                // A Find call returns null when this animation does not drive that property of the
                // node, so curves are added only for animated properties.
                AnimationChannel?  positionAnims  = animation.FindTranslationChannel(node);
                AnimationChannel?  rotationAnim   = animation.FindRotationChannel(node);
                AnimationChannel?  scaleAnim      = animation.FindScaleChannel(node);

                if(positionAnims != null)
                {
                    Vector3Curve                      curve = new Vector3Curve(0, CurveKeyType.Linear);
                    // Each sampler key is a time and value pair, added as a linear key with the
                    // time wrapped in TimeLong.
                    foreach ((float, Vector3) valueTuple in positionAnims.GetTranslationSampler().GetLinearKeys())
                    {
                        var time  = valueTuple.Item1;
                        var value = valueTuple.Item2;

                        curve.AddKey(new TimeLong(time), value);
                    }

                    var path = rootAnimatable.GetPathForAnimationAttributeInComponentByPropertyName(transform, "localPosition");
                    // The curve is registered under the root reference and the property path in
                    // string form.
                    action.AddFCurve(reference, path.ToString(), curve);
                }

                if(rotationAnim != null)
                {
                    QuaternionCurve curve = new QuaternionCurve(0, CurveKeyType.Linear);
                    
                    // first holds the previous key, so each key is checked against the one before
                    // it. It stays Identity until the first key is read, which is never flipped.
                    var first = Quaternion.Identity;

                    foreach ((float, Quaternion) valueTuple in rotationAnim.GetRotationSampler().GetLinearKeys())
                    {
                        var time  = valueTuple.Item1;
                        var value = valueTuple.Item2;

                        var targetQ = value;

                        // q and -q are the same rotation, so negating a key whose dot product with
                        // the previous key is negative keeps neighbours on the same side and
                        // interpolation takes the short way. A key exactly equal to Identity also
                        // leaves the next key unchecked.
                        if (options.UseQuaternionJumpCheck && !first.IsIdentity)
                        {
                            // The W part of first times the conjugate of targetQ equals their 4D
                            // dot product. For example, previous (0,0,0.7071,0.7071) and next
                            // (0,0,-0.7071,-0.7071) give -1, so the next key is stored as
                            // (0,0,0.7071,0.7071).
                            var dot = Quaternion.Multiply(first, Quaternion.Conjugate(targetQ)).W;

                            if (dot < 0)
                            {
                                targetQ = -targetQ;
                            }
                        }

                        curve.AddKey(new TimeLong(time), targetQ);
                        // The stored, possibly flipped, value becomes the reference, so each check
                        // compares against what the curve actually holds.
                        first = targetQ;
                    }

                    var path = rootAnimatable.GetPathForAnimationAttributeInComponentByPropertyName(transform, "localRotation");
                    action.AddFCurve(reference, path.ToString(), curve);
                }

                if(scaleAnim != null)
                {
                    Vector3Curve curve = new Vector3Curve(0, CurveKeyType.Linear);
                    foreach ((float, Vector3) valueTuple in scaleAnim.GetScaleSampler().GetLinearKeys())
                    {
                        var time  = valueTuple.Item1;
                        var value = valueTuple.Item2;

                        curve.AddKey(new TimeLong(time), value);
                    }
                    
                    var path = rootAnimatable.GetPathForAnimationAttributeInComponentByPropertyName(transform, "localScale");
                    action.AddFCurve(reference, path.ToString(), curve);
                }
            }
            action.fCurves.ShrinkToKeyCount();

            chClip.SetPlayRangeToLayersRange();

            world.AddClipPlayer(chClip);
        }

        // Releases the map and queue so the importer holds no entities after a completed import.
        Clear();
    }

    /// <summary>
    /// Recurses depth first, attaching each entity to its parent, and returns the entity so Import
    /// can add roots to the World.
    /// </summary>
    Entity ImportNode(Entity parentEntity, Node node)
    {
        // A node without a name is named by its index, since entity names key the child lookup
        // and the animation paths.
        Entity entity = new Entity(node.Name ?? $"Node{node.LogicalIndex}");

        TransformComponent transform      = entity.AddComponent<TransformComponent>();
        AffineTransform    affineTransform = node.LocalTransform;

        transform.SetLocalPosition(affineTransform.Translation);
        transform.SetLocalRotation(affineTransform.Rotation);
        transform.SetLocalScale(affineTransform.Scale);

        // Add throws on a repeated index. Each node is reached once here, through its parent's
        // VisualChildren.
        mapLogicalIndexToEntity.Add(node.LogicalIndex, entity);

        // Only nodes with a mesh get a MeshComponent, and a skin is considered only together with
        // a mesh.
        if (node.Mesh != null)
        {
            MeshComponent meshComponent = entity.AddComponent<MeshComponent>();

            ConvertMesh(meshComponent, node.Mesh);

            if (node.Skin != null)
            {
                queueSkinMeshes.Add((entity, node));
            }
        }

        // Roots pass a null parent and are attached by Import instead.
        parentEntity?.AddChild(entity);
        foreach (Node child in node.VisualChildren)
        {
            ImportNode(entity, child);
        }

        return entity;
    }

    void ConvertSkin(MeshComponent meshComponent, Node node)
    {
        Skin skin = node.Skin;

        var jCount = skin.JointsCount;

        // Both arrays follow the skin's joint order, so a JOINTS_0 value indexes straight into
        // bones and bindPoses.
        var bindPoses = new Matrix4x4[jCount];
        var bones     = new TransformComponent[jCount];


        for (int i = 0; i < jCount; i++)
        {
            var jointPair = skin.GetJoint(i);

            var node_bone       = jointPair.Item1;
            var invBindMatrices = jointPair.Item2;

            // The inverse bind matrix is stored transposed from what the skin returns.
            invBindMatrices = Matrix4x4.Transpose(invBindMatrices);

            bindPoses[i] = invBindMatrices;
            // Throws KeyNotFoundException if a joint node is not in the default scene's tree,
            // since only those nodes are in the map.
            bones[i]     = mapLogicalIndexToEntity[node_bone.LogicalIndex].transform;
        }

        meshComponent.bindPoses = bindPoses;
        meshComponent.bones     = bones;

        Mesh mesh = node.Mesh;

        // Weights and joints are read from the last primitive, the one whose vertices
        // ConvertMesh kept.
        Accessor weightsAccessor = mesh.Primitives[^1].GetVertexAccessor("WEIGHTS_0");
        Accessor jointsAccessor = mesh.Primitives[^1].GetVertexAccessor("JOINTS_0");

        IAccessorArray<Vector4> weights = weightsAccessor.AsVector4Array();
        // Joint indices come back as floats in a Vector4 and are cast to int below.
        IAccessorArray<Vector4> indices = jointsAccessor.AsVector4Array();

        var vcount = meshComponent.vertices.Length;

        // Every vertex gets exactly four influences. For example, joints (2,5,0,0) with weights
        // (0.75,0.25,0,0) give indices {2,5,0,0} and weights {0.75,0.25,0,0}.
        meshComponent.boneWeights1 = new BoneWeight1[meshComponent.vertices.Length];

        for (int i = 0; i < vcount; i++)
        {
            meshComponent.boneWeights1[i].indices = new[] {(int)indices[i].X,(int)indices[i].Y,(int)indices[i].Z,(int)indices[i].W};
            meshComponent.boneWeights1[i].weights = new[] {weights[i].X, weights[i].Y, weights[i].Z, weights[i].W};
        }
    }

    void ConvertMesh(MeshComponent meshComponent, Mesh mesh)
    {
        // Each pass replaces vertices, uv, normals, triangles and blendshapes, so a mesh with
        // several primitives ends up holding only its last one.
        foreach (MeshPrimitive meshPrimitive in mesh.Primitives)
        {
            // POSITION is read without a null check, so each primitive is expected to have it.
            Accessor vertexAccessor = meshPrimitive.GetVertexAccessor("POSITION");
            IAccessorArray<Vector3> vertexArray = vertexAccessor.AsVector3Array();

            meshComponent.vertices = new System.Numerics.Vector3[vertexArray.Count];
            vertexArray.CopyTo(meshComponent.vertices, 0);

            // A primitive without TEXCOORD_0 or NORMAL gets an empty uv or normals array. Indices
            // are assumed present on every primitive.
            Accessor uvAccessor = meshPrimitive.GetVertexAccessor("TEXCOORD_0");
            IAccessorArray<System.Numerics.Vector2> uvArray = uvAccessor?.AsVector2Array();
            meshComponent.uv = new System.Numerics.Vector2[uvArray?.Count ?? 0];
            uvArray?.CopyTo(meshComponent.uv, 0);

            Accessor normalAccessor = meshPrimitive.GetVertexAccessor("NORMAL");
            // vertexArray is reused to hold the normals.
            vertexArray            = normalAccessor?.AsVector3Array();
            meshComponent.normals = new System.Numerics.Vector3[vertexArray?.Count ?? 0];
            vertexArray?.CopyTo(meshComponent.normals, 0);

            IList<uint> iList = meshPrimitive.GetIndices();
            meshComponent.triangles = new int[iList.Count];
            // Indices are copied one by one from uint to int into a flat triangle list.
            for (int i = 0; i < iList.Count; i++)
                meshComponent.triangles[i] = (int)iList[i];


            if (meshPrimitive.MorphTargetsCount > 0)
            {
                // At most 64 morph targets are taken; for example, 70 targets give channels for
                // indices 0 to 63 only.
                var morphCount = Math.Min(meshPrimitive.MorphTargetsCount, 64);

                Blendshape blendshape = new Blendshape("MorphTargets", morphCount);

                for (int j = 0; j < morphCount; j++)
                {
                    var morph = meshPrimitive.GetMorphTargetAccessors(j);

                    Accessor? position = morph.TryGetValue("POSITION", out var vec) ? vec : null;
                    // Targets without a POSITION delta, or with a different vertex count, are
                    // skipped, and names keep the original index j, so gaps such as Morph0, Morph2
                    // can occur.
                    if (position == null) continue;

                    var positions = position.AsVector3Array();
                    if(positions.Count != meshComponent.vertices.Length) continue;

                    List<Vector3> vList = new List<Vector3>(positions.Count);
                    List<int>     vIndices  = new List<int>(positions.Count);

                    for (int i = 0; i < positions.Count; i++)
                    {
                        // Only vertices that move by at least 0.01 are kept, stored sparsely with
                        // their indices. A delta of (0.005,0,0) has squared length 0.000025 and is
                        // dropped.
                        if (positions[i].LengthSquared() < 0.0001f) continue;
                        vList.Add(positions[i]);
                        vIndices.Add(i);
                    }
                        
                    // Each kept target becomes its own channel holding a single shape.
                    BlendshapeChannel channel = new BlendshapeChannel($"Morph{j}", 1, 0f);
                    BlendshapeShape   shape =  new ($"Morph{j}Shape", 100f, vIndices.ToArray(), null, vList.ToArray(), null, null);
                    channel.AddShape(shape, false);
                            
                    blendshape.PlaceChannel( channel );
                }
                    
                // The mesh holds one Blendshape that carries all channels of this primitive.
                meshComponent.blendshapes = new [] {blendshape};
            }
        }
    }
}
