using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Material;
using Entities.Enumerators;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using EntityTypes.Animation;
using EntityTypes.Bones;
using EntityMathematics.Extensions;

namespace EntitiesResources
{
    /// <summary>
    /// Builds the stock characters in code: a humanoid skeleton in T-pose (Y up, facing +Z, the
    /// character's left side towards -X, every bone with identity rotation), simple skinned box
    /// meshes over its bones, and the bytes the factory loads them from.
    /// </summary>
    internal static class ResourceBuilder
    {
        /// <summary>
        /// Left and middle bones of a 1.77 m actor with their parents and T-pose positions in
        /// metres. Right bones mirror the left ones in X. Parents come before their children.
        /// </summary>
        private static readonly (HumanBodyBone bone, HumanBodyBone parent, Vector3 position)[] s_leftAndMiddle =
        {
            (HumanBodyBone.HIPS, HumanBodyBone.NONE, new Vector3(0, 0.94f, 0)),
            (HumanBodyBone.SPINE, HumanBodyBone.HIPS, new Vector3(0, 1.02f, 0)),
            (HumanBodyBone.SPINE2, HumanBodyBone.SPINE, new Vector3(0, 1.12f, 0)),
            (HumanBodyBone.SPINE3, HumanBodyBone.SPINE2, new Vector3(0, 1.22f, 0)),
            (HumanBodyBone.CHEST, HumanBodyBone.SPINE3, new Vector3(0, 1.32f, 0)),
            (HumanBodyBone.NECK, HumanBodyBone.CHEST, new Vector3(0, 1.50f, 0)),
            (HumanBodyBone.HEAD, HumanBodyBone.NECK, new Vector3(0, 1.60f, 0)),
            (HumanBodyBone.LEFT_UPPER_LEG, HumanBodyBone.HIPS, new Vector3(-0.09f, 0.92f, 0)),
            (HumanBodyBone.LEFT_LOWER_LEG, HumanBodyBone.LEFT_UPPER_LEG, new Vector3(-0.09f, 0.50f, 0)),
            (HumanBodyBone.LEFT_FOOT, HumanBodyBone.LEFT_LOWER_LEG, new Vector3(-0.09f, 0.075f, 0)),
            (HumanBodyBone.LEFT_TOE, HumanBodyBone.LEFT_FOOT, new Vector3(-0.09f, 0.02f, 0.15f)),
            (HumanBodyBone.LEFT_SHOULDER, HumanBodyBone.CHEST, new Vector3(-0.03f, 1.45f, 0)),
            (HumanBodyBone.LEFT_UPPER_ARM, HumanBodyBone.LEFT_SHOULDER, new Vector3(-0.205f, 1.45f, 0)),
            (HumanBodyBone.LEFT_LOWER_ARM, HumanBodyBone.LEFT_UPPER_ARM, new Vector3(-0.485f, 1.45f, 0)),
            (HumanBodyBone.LEFT_HAND, HumanBodyBone.LEFT_LOWER_ARM, new Vector3(-0.745f, 1.45f, 0)),
            (HumanBodyBone.LEFT_THUMB_METACARPAL, HumanBodyBone.LEFT_HAND, new Vector3(-0.77f, 1.44f, 0.03f)),
            (HumanBodyBone.LEFT_THUMB_PROXIMAL, HumanBodyBone.LEFT_THUMB_METACARPAL, new Vector3(-0.80f, 1.44f, 0.05f)),
            (HumanBodyBone.LEFT_THUMB_DISTAL, HumanBodyBone.LEFT_THUMB_PROXIMAL, new Vector3(-0.83f, 1.44f, 0.065f)),
        };

        /// <summary>
        /// Depth of each non-thumb finger across the palm, index first.
        /// </summary>
        private static readonly float[] s_fingerZ = { 0.025f, 0.005f, -0.015f, -0.035f };

        /// <summary>
        /// Every base bone with its parent and T-pose position, parents first.
        /// </summary>
        internal static IEnumerable<(HumanBodyBone bone, HumanBodyBone parent, Vector3 position)> TPose()
        {
            var left = new List<(HumanBodyBone bone, HumanBodyBone parent, Vector3 position)>(s_leftAndMiddle);
            foreach (var (bone, f, part) in DefaultHumanoidMaps.FingerBones(0))
            {
                if (f == 0) continue;
                float x = part switch { "Metacarpal" => -0.765f, "Proximal" => -0.835f, "Medial" => -0.875f, _ => -0.905f };
                var parent = part == "Metacarpal" ? HumanBodyBone.LEFT_HAND : bone - 2;
                left.Add((bone, parent, new Vector3(x, 1.45f, s_fingerZ[f - 1])));
            }
            foreach (var entry in left)
            {
                yield return entry;
                // Sided bones follow the enum's left/right order: the right bone is the left one
                // plus one, and it mirrors the left position.
                if (entry.position.X < 0)
                {
                    var parent = entry.parent == HumanBodyBone.HIPS || entry.parent == HumanBodyBone.CHEST ? entry.parent : entry.parent + 1;
                    yield return (entry.bone + 1, parent, new Vector3(-entry.position.X, entry.position.Y, entry.position.Z));
                }
            }
        }

        /// <summary>
        /// Creates the bones the names map holds under parent, in T-pose, scaled by scale. A bone
        /// whose parent bone is not named hangs from the nearest named ancestor. A "HeadTip" end
        /// entity is placed on top of the head and an "_end" entity past each finger.
        /// </summary>
        internal static Dictionary<HumanBodyBone, Entity> BuildSkeleton(Entity parent, IReadOnlyDictionary<HumanBodyBone, string> names, float scale = 1f)
        {
            var all = TPose().ToDictionary(e => e.bone);
            var bones = new Dictionary<HumanBodyBone, Entity>();
            foreach (var (bone, parentBone, position) in all.Values)
            {
                if (!names.TryGetValue(bone, out var name) || string.IsNullOrEmpty(name)) continue;
                var p = parentBone;
                while (p != HumanBodyBone.NONE && !bones.ContainsKey(p)) p = all[p].parent;
                var parentEntity = p == HumanBodyBone.NONE ? parent : bones[p];
                bones[bone] = AddBone(parentEntity, name, position * scale);
            }
            if (bones.TryGetValue(HumanBodyBone.HEAD, out var head))
                AddBone(head, "HeadTip", new Vector3(0, 1.77f, 0) * scale);
            // Each toe ends in a tip entity 5 cm ahead of it (the toe-bend constraint reads it).
            foreach (var toe in new[] { HumanBodyBone.LEFT_TOE, HumanBodyBone.RIGHT_TOE })
                if (bones.TryGetValue(toe, out var t))
                    AddBone(t, t.name + "_end", t.transform.position + new Vector3(0, 0, 0.05f) * scale);
            // Each finger ends in a tip entity 2.5 cm past its last bone.
            for (int side = 0; side < 2; side++)
            {
                foreach (var (bone, _, part) in DefaultHumanoidMaps.FingerBones(side))
                {
                    if (part != "Distal" || !bones.TryGetValue(bone, out var distal)) continue;
                    var tip = distal.transform.position + new Vector3(side == 0 ? -0.025f : 0.025f, 0, 0) * scale;
                    AddBone(distal, distal.name + "_end", tip);
                }
            }
            return bones;
        }

        /// <summary>
        /// Adds a child entity placed at a world position, with identity rotation.
        /// </summary>
        internal static Entity AddBone(Entity parent, string name, Vector3 worldPosition)
        {
            var entity = new Entity(name);
            entity.AddComponent<TransformComponent>();
            entity.SetParent(parent, false);
            entity.transform.localPosition = worldPosition - parent.transform.position;
            return entity;
        }

        /// <summary>
        /// A world holding one root entity with a transform.
        /// </summary>
        internal static (World world, Entity root) NewWorld(string rootName)
        {
            var world = new World();
            var root = new Entity(rootName);
            root.AddComponent<TransformComponent>();
            world.AddEntityAsRoot(root);
            return (world, root);
        }

        /// <summary>
        /// Maps the bones onto a new humanoid component of root and stores the T-pose as its
        /// reference pose.
        /// </summary>
        internal static HumanoidComponent AddHumanoid(Entity root, Dictionary<HumanBodyBone, Entity> bones)
        {
            var humanoid = root.AddComponent<HumanoidComponent>();
            // Every base bone gets an entry, unmapped ones empty, so the mapping status is checked.
            foreach (var bone in new HumanBodyBoneBaseEnumerator())
                humanoid.SetBoneEntityReference(bone, null);
            foreach (var pair in bones)
                humanoid.SetBoneEntityReference(pair.Key, pair.Value);
            humanoid.SetAsReferencePose();
            return humanoid;
        }

        /// <summary>
        /// A skinned mesh on a new child entity of root: one box along each bone towards its child
        /// bone (or a small cube at an end bone), bound fully to that bone. Only the bones given
        /// are covered; boxWidth is the box size across the bone.
        /// </summary>
        internal static T AddBoxMesh<T>(Entity root, string name, IEnumerable<Entity> coveredBones, float boxWidth = 0.06f, int materialIndex = 0) where T : MeshComponent
        {
            var meshEntity = new Entity(name);
            meshEntity.AddComponent<TransformComponent>();
            meshEntity.SetParent(root, false);
            var mesh = meshEntity.AddComponent<T>();
            FillBoxMesh(mesh, meshEntity, coveredBones.ToArray(), boxWidth, materialIndex);
            return mesh;
        }

        /// <summary>
        /// Builds the original mesh over the bones on a new child entity of root and returns its
        /// bytes as the resource; in its place stays the reference mesh that reads it (set up by
        /// setup before it takes the original's bone references).
        /// </summary>
        internal static T AddReferenceMesh<T>(Entity root, string name, IEnumerable<Entity> bones, out byte[] resourceBytes,
            Action<T> setup = null, int materialIndex = 0, Action<MeshComponent> setupOriginal = null) where T : ReferenceMeshComponent, new()
        {
            var original = AddBoxMesh<MeshComponent>(root, name, bones, materialIndex: materialIndex);
            setupOriginal?.Invoke(original);
            resourceBytes = Serialize(original);
            var reference = original.entity.AddComponent<T>();
            setup?.Invoke(reference);
            reference.CopyReferencesFrom(original);
            original.entity.RemoveComponent(original);
            return reference;
        }

        /// <summary>
        /// A template pose: the model-space rotation the poses apply on top of a T-pose reference,
        /// identity except for the arms, which are turned down by armsDown degrees (the left arm
        /// about +Z, the right about -Z) down to the finger tips.
        /// </summary>
        internal static byte[] ArmsDownPose(float armsDown)
        {
            var rotations = Enumerable.Repeat(Quaternion.Identity, HumanBodyPose.BONES_BASE_COUNT + HumanBodyPose.BONES_ROLL_COUNT).ToArray();
            float angle = armsDown * MathF.PI / 180f;
            foreach (var (bone, _, position) in TPose())
            {
                if (Math.Abs(position.X) > 0.2f && position.Y > 1.3f)
                    rotations[(int)bone] = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, position.X < 0 ? angle : -angle);
            }
            return Serialize(new HumanBodyPose(rotations));
        }

        internal static void FillBoxMesh(MeshComponent mesh, Entity meshEntity, Entity[] bones, float boxWidth, int materialIndex = 0)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            var weights = new List<BoneWeight>();
            var bindPoses = new Matrix4x4[bones.Length];
            var snapshot = new NodeMatrixPose("BindPose", 0);
            Matrix4x4.Invert(meshEntity.transform.localToWorldMatrix, out var meshWorldToLocal);
            for (int b = 0; b < bones.Length; b++)
            {
                var bone = bones[b].transform;
                var start = bone.position;
                var child = bones[b].children.FirstOrDefault();
                var end = child != null ? child.transform.position : start + new Vector3(0, boxWidth, 0);
                AddBox(vertices, normals, uv, triangles, meshWorldToLocal, start, end, boxWidth);
                while (weights.Count < vertices.Count)
                    weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
                bindPoses[b] = bone.worldToLocalMatrix * meshEntity.transform.localToWorldMatrix;
                snapshot.Add(bones[b], bone.localToWorldMatrix);
            }
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.materialIndices = Enumerable.Repeat(materialIndex, triangles.Count / 3).ToArray();
            mesh.boneWeights = weights.ToArray();
            mesh.boneWeights1 = weights.Select(w => new BoneWeight1 { indices = new[] { w.boneIndex0 }, weights = new[] { w.weight0 } }).ToArray();
            mesh.bindPoses = bindPoses;
            mesh.BindPoseSnapshot = snapshot;
            mesh.bones = bones.Select(b => b.transform).ToArray();
            mesh.rootBone = bones.Length > 0 ? bones[0].transform : null;
        }

        /// <summary>
        /// An axis-aligned box, in the mesh's local space, around the segment from start to end.
        /// </summary>
        internal static void AddBox(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uv, List<int> triangles,
            Matrix4x4 worldToMesh, Vector3 start, Vector3 end, float width)
        {
            var half = new Vector3(width / 2);
            var min = Vector3.Min(start, end) - half;
            var max = Vector3.Max(start, end) + half;
            // Four corners per face, so each face has its own normal.
            var faces = new (Vector3 normal, Vector3 u, Vector3 v)[]
            {
                (Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ), (-Vector3.UnitX, Vector3.UnitZ, Vector3.UnitY),
                (Vector3.UnitY, Vector3.UnitZ, Vector3.UnitX), (-Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ),
                (Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY), (-Vector3.UnitZ, Vector3.UnitY, Vector3.UnitX),
            };
            var center = (min + max) / 2;
            var size = max - min;
            foreach (var (normal, u, v) in faces)
            {
                int first = vertices.Count;
                for (int corner = 0; corner < 4; corner++)
                {
                    float cu = corner == 1 || corner == 2 ? 0.5f : -0.5f;
                    float cv = corner >= 2 ? 0.5f : -0.5f;
                    var world = center + (normal * 0.5f + u * cu + v * cv) * size;
                    vertices.Add(worldToMesh.MultiplyPoint(world));
                    normals.Add(normal);
                    uv.Add(new Vector2(cu + 0.5f, cv + 0.5f));
                }
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
        }

        /// <summary>
        /// A grey skin material and three darker ones for the mouth.
        /// </summary>
        internal static MaterialComponent[] NewMaterials()
        {
            var colors = new[] { (0.3f, "Teeth"), (0.8f, "Skin"), (0.25f, "Tongue"), (0.2f, "Gums") };
            return colors.Select(c => new MaterialComponent
            {
                name = c.Item2,
                diffuseColor = new EntityTypes.Color.Color(c.Item1, c.Item1, c.Item1, 1),
                ambientColor = new EntityTypes.Color.Color(0.05f, 0.05f, 0.05f, 1),
                specularColor = EntityTypes.Color.Color.white,
                shininess = 16,
                specularFactor = 0.1f,
            }).ToArray();
        }

        /// <summary>
        /// The bytes of a resource, in the format the factory reads resources in.
        /// </summary>
        internal static byte[] Serialize<T>(T value) where T : class => WorldSerializer.externalSerializer.Serialize(value);
    }
}
