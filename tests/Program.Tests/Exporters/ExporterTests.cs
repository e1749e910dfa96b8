/*
 * Exports a keyed actor through the runtime's exporters to BVH, glTF and FBX, then reads the files
 * back. The checks cover hierarchy, sampled keys, root motion, skeleton presets and key reduction.
 * Later tests build glTF models with SharpGLTF and check what the glTF importer makes of them. The
 * constructor sets up a world whose hips move 1 m along X over one second, plus an ExportTask
 * aimed at a fresh temporary directory. xUnit builds a new instance for each test, so options
 * changed in one test never reach another. Export picks the exporter that matches the options and
 * returns the single written file, which each test then loads or imports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Entities;
using Entities.Animation;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline;
using EntitiesExporters.Export;
using EntitiesExporters.Exporters.Enumerables;
using EntitiesExporters.Helper;
using EntitiesExporters.Importers;
using EntitiesExporters.Importers.FBX;
using EntityTypes;
using EntityTypes.Animation;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;
using Xunit;

namespace Program.Tests.Exporters
{
    public class ExporterTests
    {
        private readonly World _world;
        private readonly Entity _actor;
        private readonly Entity _hips;
        /// <summary>
        /// The hips' local position before the keys are applied; expected positions are built on
        /// it.
        /// </summary>
        private readonly Vector3 _hipsStart;
        /// <summary>
        /// Shared export settings: tests change its Options before calling Export.
        /// </summary>
        private readonly ExportTask _task;

        /// <summary>
        /// An actor whose hips are keyed over one second, x going from 0 to 1 m.
        /// </summary>
        public ExporterTests()
        {
            _world = EntityFactory.LoadNewtonWorld(true);
            _actor = _world.RootEntities[0];
            var newton = _actor.GetComponent<NewtonComponent>();
            _hips = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.Hips);

            var clip = new ActorClip(newton) { name = "Walk" };
            var layer = clip.AddTimeActionLayerWithTarget("Keys", newton.animatableComponent);
            // Linear keys run from _hipsStart at 0 s to _hipsStart + 1 m on X at 1 s, so at 0.5 s
            // the hips sit 0.5 m along.
            var curve = new Vector3Curve(0, CurveKeyType.Linear);
            _hipsStart = _hips.transform.localPosition;
            curve.AddKey(new TimeLong(0d), _hipsStart);
            curve.AddKey(new TimeLong(1d), _hipsStart + Vector3.UnitX);
            var path = newton.animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(_hips.transform, "localPosition");
            // The curve is keyed against the layer's main target under the path of the hips'
            // localPosition.
            layer.typedAction.AddFCurve("*MainTarget*", path.ToString(), curve);
            clip.SetPlayRange(new TimeRangeLong(0d, 1d));
            _world.AddClipPlayer(clip);

            // Only this clip and this actor are selected, by guid, and every export is written to
            // the same directory under the file name take.
            _task = new ExportTask
            {
                Options = new ExportOptions(),
                ExportDirectory = Directory.CreateTempSubdirectory("export").FullName,
                FileName = "take",
                ClipGuidsToExport = new[] { clip.guid },
                EntityGuidsToExport = new[] { _actor.guid },
            };
        }

        /// <summary>
        /// As the runtime's export task does: the exporter whose type matches the options.
        /// </summary>
        private string Export(ExportFormats format)
        {
            _task.Options.Format = format;
            // First throws if no exporter in the enumerable has the type that the options map to.
            var exporter = new ExportersEnumerable().First(e => e.ExporterType == _task.Options.ToExporterEnum());
            exporter.Export(_world, _task, null);
            // Single requires exactly one file with one of the exporter's extensions.
            // ConstKeyReducerDropsUnchangingKeys exports twice and sets OverrideExistingFiles
            // before each export.
            return Directory.GetFiles(_task.ExportDirectory).Single(f => exporter.Extensions.Contains(Path.GetExtension(f)));
        }

        private static Entity Find(World world, string name)
        {
            // The Try result is ignored, and callers assert on or use the entity handed back
            // through out.
            world.RootEntities[0].TryFindEntityInHierarchy(name, out var entity);
            return entity;
        }

        /// <summary>
        /// Single throws unless the model has exactly one animation and exactly one node with that
        /// name.
        /// </summary>
        private static (float time, Vector3 value)[] TranslationKeys(ModelRoot model, string nodeName) =>
            model.LogicalAnimations.Single().FindTranslationChannel(model.LogicalNodes.Single(n => n.Name == nodeName))
                .GetTranslationSampler().GetLinearKeys().ToArray();

        [Fact]
        public void Bvh()
        {
            string[] lines = File.ReadAllLines(Export(ExportFormats.BVH));

            Assert.Equal("HIERARCHY", lines[0]);
            Assert.Equal("ROOT Hips", lines[1]);
            // 31 frames cover the 0..1 s play range with both ends included.
            Assert.Contains("Frames: 31", lines);
            // Last frame: hips x moved 1 m, written in cm with x negated.
            Assert.Equal("-100.0000", lines[^1].Split(' ')[0]);
        }

        [Fact]
        public void Gltf()
        {
            // At 24 fps over 0..1 s with both ends included, the hips get 25 keys. Key k sits at
            // k/24 s and, because the curve is linear, k/24 m along X, e.g. key 1 at about 0.0417
            // s and 0.0417 m.
            _task.Options.Framerate = 24;
            var model = ModelRoot.Load(Export(ExportFormats.GLTF));

            Assert.NotEmpty(model.LogicalSkins);
            // The skin's first joint must be named after one of the actor's transform entities.
            Assert.Contains(model.LogicalSkins[0].GetJoint(0).Joint.Name, _actor.GetComponentsInChildren<TransformComponent>().Select(t => t.entity.name));
            // Frames are sampled at the export framerate.
            var keys = TranslationKeys(model, "Hips");
            Assert.Equal(25, keys.Length);
            Assert.Equal(1f / 24, keys[1].time, 5);
            Assert.Equal(1f / 24, keys[1].value.X, 3);
            Assert.Equal(1f, keys[^1].time, 3);
            Assert.Equal(1f, keys[^1].value.X, 3);
        }

        [Fact]
        public void FbxThenImport()
        {
            World imported = new FbxImporter().ReadWorldSync(Export(ExportFormats.FBX), new FbxImporterOptions());

            // Every entity under the hips that has no mesh component counts as a bone that must
            // come back by name.
            var bones = new Entities.Enumerators.AllEntitiesInHierarchyEnumerable(_hips).Where(e => e.GetComponentWithInterface<IMeshComponent>() == null);
            Assert.All(bones, bone => Assert.NotNull(Find(imported, bone.name)));
            var clip = imported.animation.sceneAnimationClips.Single();
            clip.PlaybackAnimationPass(new TimeLong(0.5d));
            // Halfway through the linear keys, at 0.5 s, the imported hips must sit at start + 0.5
            // m on X.
            Assert.Equal(_hipsStart + new Vector3(0.5f, 0, 0), Find(imported, "Hips").transform.localPosition);
        }

        [Fact]
        public void GltfImportOfExportedFile()
        {
            World imported = new GLTFImporter(false).ReadWorldSync(Export(ExportFormats.GLTF), new ImportOptions());

            var clip = imported.animation.sceneAnimationClips.Single();
            clip.PlaybackAnimationPass(new TimeLong(1d));
            // At 1 s the imported hips must reach X 1, to three decimals.
            Assert.Equal(1f, Find(imported, "Hips").transform.localPosition.X, 3);
        }

        [Fact]
        public void RootMotionMovesToTheHipsParent()
        {
            string hipsParent = _hips.parent.name;
            // With root motion extracted, the hips' parent carries the X travel: about 1 m at 1 s
            // with Y 0. The hips still end at world X 1.
            _task.Options.ExtractRootMotion = true;
            World imported = new FbxImporter().ReadWorldSync(Export(ExportFormats.FBX), new FbxImporterOptions());

            imported.animation.sceneAnimationClips.Single().PlaybackAnimationPass(new TimeLong(1d));
            Assert.Equal(1f, Find(imported, hipsParent).transform.position.X, 1);
            Assert.Equal(0f, Find(imported, hipsParent).transform.position.Y, 3);
            Assert.Equal(1f, Find(imported, "Hips").transform.position.X, 3);
        }

        [Fact]
        public void SkeletonPresetPicksTheRetargetSkeleton()
        {
            _task.Options.SkeletonPreset = ExportSkeletonPreset.UE4;
            string file = Export(ExportFormats.GLTF);

            // The preset adds _ue4 to the file name, and the model has no node named Hips. Its
            // pelvis must travel more than 0.5 m on X between key 1 and the last key.
            Assert.Equal("take_ue4.gltf", Path.GetFileName(file));
            var model = ModelRoot.Load(file);
            Assert.DoesNotContain(model.LogicalNodes, n => n.Name == "Hips");
            var keys = TranslationKeys(model, "pelvis");
            Assert.True(keys[^1].value.X - keys[1].value.X > 0.5f);
        }

        [Fact]
        public void RetargetedActorWithoutAFaceIsExportedWithItsMotion()
        {
            // After the rename no entity is called Newton_HeadFace, and the retargeted export must
            // still carry the pelvis motion.
            Find(_world, "Newton_HeadFace").name = "Face";
            _task.Options.SkeletonPreset = ExportSkeletonPreset.UE4;
            var model = ModelRoot.Load(Export(ExportFormats.GLTF));

            var keys = TranslationKeys(model, "pelvis");
            Assert.True(keys[^1].value.X - keys[1].value.X > 0.5f);
        }

        [Fact]
        public void GltfWithARestPoseKeepsTheHipsMotion()
        {
            // A T-pose rest pose must leave the hips' last translation key at X 1.
            _task.Options.RestPose = ExportSkeletonPose.TPose;
            var keys = TranslationKeys(ModelRoot.Load(Export(ExportFormats.GLTF)), "Hips");

            Assert.Equal(1f, keys[^1].value.X, 3);
        }

        [Fact]
        public void FbxImportFromBytes()
        {
            var bytes = File.ReadAllBytes(Export(ExportFormats.FBX));
            // Importing from a MemoryStream holding the file's bytes must still produce a Hips
            // entity.
            World imported = new FbxImporter().ReadWorldSync(new MemoryStream(bytes), new FbxImporterOptions());

            Assert.NotNull(Find(imported, "Hips"));
        }

        [Fact]
        public void ConstKeyReducerDropsUnchangingKeys()
        {
            int SpineKeys(bool reduce)
            {
                // Both runs write the same take file name, with OverrideExistingFiles set each
                // time.
                _task.Options.UseConstKeyReducer = reduce;
                _task.Options.OverrideExistingFiles = true;
                World imported = new FbxImporter().ReadWorldSync(Export(ExportFormats.FBX), new FbxImporterOptions());
                var action = (Entities.Animation.Actions.TimeAction)((BaseClip)imported.animation.sceneAnimationClips.Single()).GetLayers().Single().action;
                // Finds the one Spine1 localRotation curve by the end of its path and returns its
                // key count.
                return action.fCurves.GetBaseCurve(action.fCurves.paths.Single(p => p.EndsWith(".@.Spine1.!.TransformComponent.&.localRotation"))).keyCount;
            }

            // The spine was never keyed, so without the reducer it gets one key per frame, 31 as
            // in the BVH. With the reducer its constant rotation must shrink to fewer than four
            // keys.
            Assert.Equal(31, SpineKeys(false));
            Assert.True(SpineKeys(true) < 4);
        }

        private static World ImportGltf(ModelRoot model)
        {
            // Each import gets its own temporary directory, so saved files never collide.
            string file = Path.Combine(Directory.CreateTempSubdirectory("import").FullName, "model.gltf");
            model.SaveGLTF(file);
            return new GLTFImporter(false).ReadWorldSync(file, new ImportOptions());
        }

        [Fact]
        public void GltfImportTurnsTheShortWayBetweenRotationKeysOnOppositeHemispheres()
        {
            var model = ModelRoot.CreateModel();
            var arm = model.UseScene("Scene").CreateNode("Arm");
            // The second key is -q of a turn of 0.6 rad about Y: the same rotation, on the other hemisphere.
            model.CreateAnimation("Wave").CreateRotationChannel(arm, new Dictionary<float, Quaternion>
            {
                [0] = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.2f),
                [1] = -Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.6f),
            });
            World imported = ImportGltf(model);

            // At 0.5 s the short way from 0.2 rad to the 0.6 rad rotation gives 0.4 rad, with Y =
            // sin(0.2) ≈ 0.1987 and W = cos(0.2) ≈ 0.9801. The long way would land on Y ≈ 0.9801
            // and W ≈ -0.1987 instead.
            imported.animation.sceneAnimationClips.Single().PlaybackAnimationPass(new TimeLong(0.5d));
            var expected = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.4f);
            Assert.Equal(expected.Y, imported.RootEntities[0].transform.localRotation.Y, 3);
            Assert.Equal(expected.W, imported.RootEntities[0].transform.localRotation.W, 3);
        }

        [Fact]
        public void GltfImportAnimatesTheNodesUnderEachRoot()
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("Scene");
            var animation = model.CreateAnimation("Walk");
            foreach (string name in new[] { "First", "Second" })
            {
                // Two roots, each with one child translated from 0 to 1 m on X over one second.
                var hips = scene.CreateNode(name).CreateNode(name + "Hips");
                animation.CreateTranslationChannel(hips, new Dictionary<float, Vector3> { [0] = Vector3.Zero, [1] = Vector3.UnitX });
            }
            World imported = ImportGltf(model);

            imported.animation.sceneAnimationClips.Single().PlaybackAnimationPass(new TimeLong(1d));
            // The children of both roots, not only the first, must reach X 1 at 1 s.
            Assert.All(imported.RootEntities, root => Assert.Equal(1f, root.GetChild(0).transform.localPosition.X, 3));
        }

        [Fact]
        public void GltfImportSkinsTheMeshPrimitiveItKeeps()
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("Scene");
            var bone = scene.CreateNode("Bone");
            var builder = new MeshBuilder<VertexPosition, VertexColor1, VertexJoints4>("Body");
            // Each vertex lies at (x, 0, 0), is white, and is bound fully to joint 0 with weight
            // 1.
            VertexBuilder<VertexPosition, VertexColor1, VertexJoints4> Vertex(float x) => new(new Vector3(x, 0, 0), Vector4.One, (0, 1f));
            // Two materials, so two primitives: a shirt of three vertices, trousers of six.
            builder.UsePrimitive(new MaterialBuilder("Shirt")).AddTriangle(Vertex(0), Vertex(1), Vertex(2));
            var trousers = builder.UsePrimitive(new MaterialBuilder("Trousers"));
            trousers.AddTriangle(Vertex(3), Vertex(4), Vertex(5));
            trousers.AddTriangle(Vertex(6), Vertex(7), Vertex(8));
            var body = scene.CreateNode("Body");
            body.Mesh = model.CreateMeshes(builder).First();
            body.Skin = model.CreateSkin();
            body.Skin.BindJoints(Matrix4x4.Identity, bone);
            World imported = ImportGltf(model);

            // Bone was created before Body, and the skinned mesh is read from the second root
            // entity.
            var mesh = imported.RootEntities[1].GetComponent<MeshComponent>();
            // Six vertices and six weights match the trousers primitive alone, and every vertex
            // must keep its full weight on the first joint.
            Assert.Equal(6, mesh.vertices.Length);
            Assert.Equal(6, mesh.boneWeights1.Length);
            Assert.All(mesh.boneWeights1, weight => Assert.Equal(1f, weight.weights[0]));
        }

        [Fact]
        public void GltfImportAnimatesAnUnnamedNode()
        {
            var model = ModelRoot.CreateModel();
            // The child node has a null name, and its translation must still reach the imported
            // entity.
            var child = model.UseScene("Scene").CreateNode("Root").CreateNode(null);
            model.CreateAnimation("Walk").CreateTranslationChannel(child, new Dictionary<float, Vector3> { [0] = Vector3.Zero, [1] = Vector3.UnitX });
            World imported = ImportGltf(model);
            imported.animation.sceneAnimationClips.Single().PlaybackAnimationPass(new TimeLong(1d));
            Assert.Equal(1f, imported.RootEntities[0].GetChild(0).transform.localPosition.X, 3);
        }
    }
}
