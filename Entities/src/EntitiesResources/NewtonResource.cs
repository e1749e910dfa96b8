using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Locomotion;
using Entities.Components.Physics;
using Entities.Components.Reference;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes.Animation;
using EntityTypes.BlendShapes;
using EntityTypes.hypFaceAPP;

namespace EntitiesResources
{
    /// <summary>
    /// The stock actor: a humanoid with the actor bone names, its live-capture wiring (sensor
    /// offsets, bone colliders, centre of mass, gait analyzers, locomotion) and its meshes. Built
    /// once in code; the world and the original meshes share the same ids.
    /// </summary>
    public static class NewtonResource
    {
        public enum Newton
        {
            HumanMesh,
            HeadMesh,
            HandMeshLeft,
            HandMeshRight,
            HeadLessMesh,
            FaceLessMesh
        }

        private static readonly object s_lock = new object();
        private static byte[] s_world;
        private static byte[] s_materials;
        private static readonly Dictionary<Newton, byte[]> s_meshes = new Dictionary<Newton, byte[]>();

        /// <summary>
        /// Segment mass fractions of the body bones that carry a centre of mass.
        /// </summary>
        private static readonly (HumanBodyBone bone, float weight)[] s_masses =
        {
            (HumanBodyBone.HIPS, 0.142f), (HumanBodyBone.SPINE, 0.07f), (HumanBodyBone.SPINE3, 0.07f), (HumanBodyBone.CHEST, 0.216f),
            (HumanBodyBone.HEAD, 0.081f),
            (HumanBodyBone.LEFT_UPPER_ARM, 0.028f), (HumanBodyBone.RIGHT_UPPER_ARM, 0.028f),
            (HumanBodyBone.LEFT_LOWER_ARM, 0.016f), (HumanBodyBone.RIGHT_LOWER_ARM, 0.016f),
            (HumanBodyBone.LEFT_HAND, 0.006f), (HumanBodyBone.RIGHT_HAND, 0.006f),
            (HumanBodyBone.LEFT_UPPER_LEG, 0.1f), (HumanBodyBone.RIGHT_UPPER_LEG, 0.1f),
            (HumanBodyBone.LEFT_LOWER_LEG, 0.0465f), (HumanBodyBone.RIGHT_LOWER_LEG, 0.0465f),
            (HumanBodyBone.LEFT_FOOT, 0.0145f), (HumanBodyBone.RIGHT_FOOT, 0.0145f),
        };

        public static byte[] GetNewtonWorld()
        {
            Build();
            return s_world;
        }

        /// <summary>
        /// The bytes of one original mesh; null for a resource that has none.
        /// </summary>
        public static byte[] GetResourceBytesDirect(Newton resource)
        {
            Build();
            return s_meshes.TryGetValue(resource, out var bytes) ? bytes : null;
        }

        public static byte[] GetNewtonMaterials()
        {
            Build();
            return s_materials;
        }

        private static void Build()
        {
            lock (s_lock)
            {
                if (s_world != null) return;

                var (world, root) = ResourceBuilder.NewWorld("Newton");
                var bones = ResourceBuilder.BuildSkeleton(root, DefaultHumanoidMaps.GetActorNames());
                AddRollBones(bones);
                var humanoid = ResourceBuilder.AddHumanoid(root, bones);
                var animatable = root.AddComponent<AnimatableComponent>();
                var newton = root.AddComponent<NewtonComponent>();
                newton.humanoidComponentReference.component = humanoid;
                newton.animatableComponentReference.component = animatable;

                AddSensorOffsets(newton, bones);
                AddColliders(newton, bones);
                AddCenterOfMass(newton, root, bones);

                var gait = root.AddComponent<BipedGaitContainerComponent>();
                gait.leftFootAnalyzerReference.component = bones[HumanBodyBone.LEFT_FOOT].AddComponent<BipedGaitFootAnalyzerComponent>();
                gait.rightFootAnalyzerReference.component = bones[HumanBodyBone.RIGHT_FOOT].AddComponent<BipedGaitFootAnalyzerComponent>();
                newton.footGaitAnalyzerComponentReference.component = gait;
                var locomotion = root.AddComponent<LocomotionComponent>();
                locomotion.newtonComponentReference.component = newton;
                newton.locomotionComponentReference.component = locomotion;

                var head = new[] { bones[HumanBodyBone.NECK], bones[HumanBodyBone.HEAD] };
                var all = bones.Where(b => b.Key < HumanBodyBone.LEFT_UPPER_ARM_ROLL).Select(b => b.Value).ToList();
                newton.meshComponentReference.component =
                    AddMesh<NewtonMeshComponent>(root, "Newton_Body", Newton.HumanMesh, all);
                AddMesh<NewtonHeadlessMeshComponent>(root, "Newton_Headless", Newton.HeadLessMesh, all.Except(head));
                newton.faceMeshComponentReference.component =
                    AddMesh<NewtonHeadMeshComponent>(root, "Newton_HeadFace", Newton.HeadMesh, head);
                newton.facelessMeshComponentReference.component =
                    AddMesh<NewtonHeadFacelessMeshComponent>(root, "Newton_HeadFaceless", Newton.FaceLessMesh, head);
                AddMesh<NewtonLeftHandMeshComponent>(root, "Newton_LeftHand", Newton.HandMeshLeft, HandBones(bones, 0));
                AddMesh<NewtonRightHandMeshComponent>(root, "Newton_RightHand", Newton.HandMeshRight, HandBones(bones, 1));

                s_materials = ResourceBuilder.Serialize(ResourceBuilder.NewMaterials());
                s_world = ResourceBuilder.Serialize(world);
            }
        }

        private static IEnumerable<Entity> HandBones(Dictionary<HumanBodyBone, Entity> bones, int side)
        {
            yield return bones[HumanBodyBone.LEFT_HAND + side];
            foreach (var (bone, _, _) in DefaultHumanoidMaps.FingerBones(side))
                yield return bones[bone];
        }

        /// <summary>
        /// Twist bones halfway along each upper and lower limb, added after the limb's own child
        /// so that child stays the limb's first.
        /// </summary>
        private static void AddRollBones(Dictionary<HumanBodyBone, Entity> bones)
        {
            var rolls = new[]
            {
                (HumanBodyBone.LEFT_UPPER_ARM_ROLL, HumanBodyBone.LEFT_UPPER_ARM), (HumanBodyBone.LEFT_LOWER_ARM_ROLL, HumanBodyBone.LEFT_LOWER_ARM),
                (HumanBodyBone.RIGHT_UPPER_ARM_ROLL, HumanBodyBone.RIGHT_UPPER_ARM), (HumanBodyBone.RIGHT_LOWER_ARM_ROLL, HumanBodyBone.RIGHT_LOWER_ARM),
                (HumanBodyBone.LEFT_UPPER_LEG_ROLL, HumanBodyBone.LEFT_UPPER_LEG), (HumanBodyBone.LEFT_LOWER_LEG_ROLL, HumanBodyBone.LEFT_LOWER_LEG),
                (HumanBodyBone.RIGHT_UPPER_LEG_ROLL, HumanBodyBone.RIGHT_UPPER_LEG), (HumanBodyBone.RIGHT_LOWER_LEG_ROLL, HumanBodyBone.RIGHT_LOWER_LEG),
            };
            foreach (var (roll, limb) in rolls)
            {
                var limbEntity = bones[limb];
                var middle = (limbEntity.transform.position + limbEntity.GetChild(0).transform.position) / 2;
                bones[roll] = ResourceBuilder.AddBone(limbEntity, limbEntity.name + "Roll", middle);
            }
        }

        /// <summary>
        /// One offset per suit sensor on the bone it sits on, named after the sensor; the two hip
        /// and the two chest sensors sit left and right of their bone.
        /// </summary>
        private static void AddSensorOffsets(NewtonComponent newton, Dictionary<HumanBodyBone, Entity> bones)
        {
            foreach (SmartsuitMCUSensorType sensor in Enum.GetValues(typeof(SmartsuitMCUSensorType)))
            {
                if (sensor == SmartsuitMCUSensorType.Unknown) continue;
                var bone = NewtonComponent.ConvertMCUSensorTypeToHumanBodyBone(sensor);
                var offset = bones[bone].AddComponent<PositionRotationOffsetComponent>();
                offset.ReferenceName = sensor.ToString();
                string name = sensor.ToString();
                float side = name.StartsWith("Left") ? -0.1f : name.StartsWith("Right") ? 0.1f : 0f;
                offset.LocalPosition = bone == HumanBodyBone.HIPS || bone == HumanBodyBone.CHEST
                    ? new Vector3(side, 0, -0.1f) : new Vector3(0, 0, 0.05f);
                newton.imuTransformMap[sensor] = new ComponentReference<PositionRotationOffsetComponent>(offset);
            }
        }

        /// <summary>
        /// A box collider shape, in the bone's own space, on each body bone (fingers and roll bones
        /// have none).
        /// </summary>
        private static void AddColliders(NewtonComponent newton, Dictionary<HumanBodyBone, Entity> bones)
        {
            foreach (var pair in bones.Where(b => b.Key < HumanBodyBone.LEFT_THUMB_METACARPAL).ToList())
            {
                var transform = pair.Value.transform;
                var end = pair.Value.childCount > 0 ? pair.Value.GetChild(0).transform.position : transform.position;
                var vertices = new List<Vector3>();
                var triangles = new List<int>();
                // Bone rotations are identity, so world offsets are local offsets.
                ResourceBuilder.AddBox(vertices, new List<Vector3>(), new List<Vector2>(), triangles, Matrix4x4.Identity,
                    Vector3.Zero, end - transform.position, 0.08f);
                var shape = new MeshComponent { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
                var collider = pair.Value.AddComponent<MeshColliderComponent>();
                collider.FromMeshComponent(shape, false);
                newton.boneMeshColliders[pair.Key] = new ComponentReference<MeshColliderComponent>(collider);
            }
        }

        /// <summary>
        /// A weighted centre of mass halfway along each heavy bone, all listed by one body centre
        /// of mass on the root.
        /// </summary>
        private static void AddCenterOfMass(NewtonComponent newton, Entity root, Dictionary<HumanBodyBone, Entity> bones)
        {
            var body = root.AddComponent<BodyCenterOfMassComponent>();
            foreach (var (bone, weight) in s_masses)
            {
                var entity = bones[bone];
                var com = entity.AddComponent<CenterOfMassComponent>();
                com.Weight = weight;
                com.LocalPosition = (entity.GetChild(0).transform.position - entity.transform.position) / 2;
                com.ReferenceName = "COM_" + entity.name;
                body.centersofmass.Add(new ComponentReference<CenterOfMassComponent>(com));
            }
            newton.centerOfMassSource.component = body;
        }

        private static T AddMesh<T>(Entity root, string name, Newton resource, IEnumerable<Entity> bones) where T : ReferenceMeshComponent, new()
        {
            // Material 1 is the skin; the head mesh's mouth materials (0, 2, 3) are left unused.
            var mesh = ResourceBuilder.AddReferenceMesh<T>(root, name, bones, out var bytes, materialIndex: 1,
                setupOriginal: resource == Newton.HeadMesh ? FaceShapes : null);
            s_meshes[resource] = bytes;
            return mesh;
        }

        /// <summary>
        /// The face mesh carries one blend shape with a channel (no offsets) for each face capture
        /// shape, which the face capture constraint drives by name.
        /// </summary>
        private static void FaceShapes(MeshComponent mesh)
        {
            var face = new Blendshape("Face", FaceShapesDefinitions.Count);
            for (int i = 0; i < FaceShapesDefinitions.Count; i++)
            {
                var name = FaceShapesDefinitions.GetName(i);
                face.PlaceChannel(new BlendshapeChannel(name, new[] { new BlendshapeShape(name, 100f, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<Vector3>(), Array.Empty<Vector3>()) }, 0f));
            }
            mesh.blendshapes = new[] { face };
        }
    }
}
