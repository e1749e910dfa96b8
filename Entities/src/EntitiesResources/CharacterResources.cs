using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Mesh;
using EntityTypes.Animation;

namespace EntitiesResources
{
    /// <summary>
    /// A stock character built once: its world's bytes and the bytes of its original meshes by
    /// part name ("Body", "Head", "HeadFace").
    /// </summary>
    internal sealed class CharacterBytes
    {
        public byte[] World;
        public readonly Dictionary<string, byte[]> Meshes = new Dictionary<string, byte[]>();

        /// <summary>
        /// A world with a humanoid skeleton named by names (under a "root" bone when rootBone is
        /// set), an animatable component on its root entity and the meshes addMeshes puts on it.
        /// </summary>
        public static CharacterBytes Build(string rootName, Dictionary<HumanBodyBone, string> names, bool rootBone,
            Action<Entity, Dictionary<HumanBodyBone, Entity>, CharacterBytes> addMeshes)
        {
            var result = new CharacterBytes();
            var (world, root) = ResourceBuilder.NewWorld(rootName);
            var skeletonParent = rootBone ? ResourceBuilder.AddBone(root, "root", System.Numerics.Vector3.Zero) : root;
            var bones = ResourceBuilder.BuildSkeleton(skeletonParent, names);
            ResourceBuilder.AddHumanoid(root, bones);
            root.AddComponent<AnimatableComponent>();
            addMeshes(root, bones, result);
            result.World = ResourceBuilder.Serialize(world);
            return result;
        }

        /// <summary>
        /// Adds a reference mesh of type T over the given bones and keeps its original's bytes
        /// under part.
        /// </summary>
        public T AddPart<T>(Entity root, string part, IEnumerable<Entity> bones, Action<T> setup = null) where T : ReferenceMeshComponent, new()
        {
            var mesh = ResourceBuilder.AddReferenceMesh(root, root.name + "_" + part, bones, out var bytes, setup);
            Meshes[part] = bytes;
            return mesh;
        }

        /// <summary>
        /// The body (every bone but the neck and head), the head (neck and head) and the face
        /// (head only) parts most stock characters have.
        /// </summary>
        public void AddBodyHeadFace<TBody, THead, TFace>(Entity root, Dictionary<HumanBodyBone, Entity> bones, Action<ReferenceMeshComponent> setup = null)
            where TBody : ReferenceMeshComponent, new() where THead : ReferenceMeshComponent, new() where TFace : ReferenceMeshComponent, new()
        {
            var head = new[] { HumanBodyBone.NECK, HumanBodyBone.HEAD }.Where(bones.ContainsKey).Select(b => bones[b]).ToList();
            AddPart<TBody>(root, "Body", bones.Values.Except(head), setup);
            AddPart<THead>(root, "Head", head, setup);
            AddPart<TFace>(root, "HeadFace", new[] { bones[HumanBodyBone.HEAD] }, setup);
        }
    }

    /// <summary>
    /// The export skeletons with four and with three spine bones, and the two template poses the
    /// humanoid component applies.
    /// </summary>
    public static class SticktonResource
    {
        private static readonly Lazy<CharacterBytes> s_stickton3 = new Lazy<CharacterBytes>(() => Build(SticktonBaseMeshComponent.ESpineSetup.SPINE3));
        private static readonly Lazy<CharacterBytes> s_stickton4 = new Lazy<CharacterBytes>(() => Build(SticktonBaseMeshComponent.ESpineSetup.SPINE4));

        private static CharacterBytes Build(SticktonBaseMeshComponent.ESpineSetup spineSetup)
        {
            var names = DefaultHumanoidMaps.GetActorNames();
            if (spineSetup != SticktonBaseMeshComponent.ESpineSetup.SPINE4)
            {
                names.Remove(HumanBodyBone.SPINE3);
                names[HumanBodyBone.CHEST] = "Spine3";
            }
            return CharacterBytes.Build("Stickton", names, false, (root, bones, result) =>
                result.AddBodyHeadFace<SticktonBodyMeshComponent, SticktonHeadMeshComponent, SticktonHeadFaceMeshComponent>(root, bones,
                    mesh => ((SticktonBaseMeshComponent)mesh).spineSetup = spineSetup));
        }

        public static byte[] GetStickton3World() => s_stickton3.Value.World;
        public static byte[] GetStickton4World() => s_stickton4.Value.World;
        public static byte[] GetSticktonBody3MeshEntity() => s_stickton3.Value.Meshes["Body"];
        public static byte[] GetSticktonBody4MeshEntity() => s_stickton4.Value.Meshes["Body"];
        public static byte[] GetSticktonHead3MeshEntity() => s_stickton3.Value.Meshes["Head"];
        public static byte[] GetSticktonHead4MeshEntity() => s_stickton4.Value.Meshes["Head"];
        public static byte[] GetSticktonHeadFace3MeshEntity() => s_stickton3.Value.Meshes["HeadFace"];
        public static byte[] GetSticktonHeadFace4MeshEntity() => s_stickton4.Value.Meshes["HeadFace"];

        /// <summary>
        /// A relaxed T-pose: the arms 10 degrees below horizontal.
        /// </summary>
        public static byte[] GetRelaxTPoseData() => ResourceBuilder.ArmsDownPose(10f);

        /// <summary>
        /// The biped T-pose keeps the arms horizontal.
        /// </summary>
        public static byte[] GetBipedTPoseData() => ResourceBuilder.ArmsDownPose(0f);
    }

    /// <summary>
    /// The Unreal Engine 4 style export skeleton (three spine bones under a root bone).
    /// </summary>
    public static class MannequinResource
    {
        private static readonly Lazy<CharacterBytes> s_mannequin = new Lazy<CharacterBytes>(() =>
        {
            var names = DefaultHumanoidMaps.GetUENames();
            names.Remove(HumanBodyBone.SPINE3);
            names[HumanBodyBone.CHEST] = "spine_03";
            return CharacterBytes.Build("SK_Mannequin", names, true, (root, bones, result) =>
                result.AddBodyHeadFace<MannequinBodyMeshComponent, MannequinHeadMeshComponent, MannequinHeadFaceMeshComponent>(root, bones));
        });

        public static byte[] GetWorld() => s_mannequin.Value.World;
        public static byte[] GetBodyMeshEntity() => s_mannequin.Value.Meshes["Body"];
        public static byte[] GetHeadMeshEntity() => s_mannequin.Value.Meshes["Head"];
        public static byte[] GetHeadFaceMeshEntity() => s_mannequin.Value.Meshes["HeadFace"];

        /// <summary>
        /// The A-pose these skeletons are authored in: arms 45 degrees down.
        /// </summary>
        public static byte[] GetAPoseData() => ResourceBuilder.ArmsDownPose(45f);
        public static byte[] GetTPoseData() => ResourceBuilder.ArmsDownPose(0f);
    }

    /// <summary>
    /// The Unreal Engine 5 style export skeleton (four spine bones under a root bone).
    /// </summary>
    public static class MannyResource
    {
        private static readonly Lazy<CharacterBytes> s_manny = new Lazy<CharacterBytes>(() =>
            CharacterBytes.Build("SKM_Manny", DefaultHumanoidMaps.GetUENames(), true, (root, bones, result) =>
                result.AddBodyHeadFace<MannyBodyMeshComponent, MannyHeadMeshComponent, MannyHeadFaceMeshComponent>(root, bones)));

        public static byte[] GetWorld() => s_manny.Value.World;
        public static byte[] GetBodyMeshEntity() => s_manny.Value.Meshes["Body"];
        public static byte[] GetHeadMeshEntity() => s_manny.Value.Meshes["Head"];
        public static byte[] GetHeadFaceMeshEntity() => s_manny.Value.Meshes["HeadFace"];
        public static byte[] GetAPoseData() => ResourceBuilder.ArmsDownPose(45f);
        public static byte[] GetTPoseData() => ResourceBuilder.ArmsDownPose(0f);
    }

    /// <summary>
    /// Template poses of the high-detail UE5 character, authored in an A-pose with the arms 40
    /// degrees down.
    /// </summary>
    public static class MetahumanResource
    {
        public static byte[] GetAPoseData() => ResourceBuilder.ArmsDownPose(40f);
        public static byte[] GetTPoseData() => ResourceBuilder.ArmsDownPose(0f);
    }

    /// <summary>
    /// A stock character with one skinned mesh over its whole skeleton.
    /// </summary>
    public static class SyvotixResource
    {
        private static readonly Lazy<CharacterBytes> s_syvotix = new Lazy<CharacterBytes>(() =>
            CharacterBytes.Build("Syvotix", DefaultHumanoidMaps.GetActorNames(), false, (root, bones, result) =>
                result.AddPart<SyvotixMeshComponent>(root, "Body", bones.Values)));

        public static byte[] GetWorld() => s_syvotix.Value.World;
        public static byte[] GetMeshEntity() => s_syvotix.Value.Meshes["Body"];
    }

    /// <summary>
    /// A stock character with one skinned mesh over its whole skeleton.
    /// </summary>
    public static class BrunoResource
    {
        private static readonly Lazy<CharacterBytes> s_bruno = new Lazy<CharacterBytes>(() =>
            CharacterBytes.Build("Bruno", DefaultHumanoidMaps.GetActorNames(), false, (root, bones, result) =>
                result.AddPart<BrunoMeshComponent>(root, "Body", bones.Values)));

        public static byte[] GetWorld() => s_bruno.Value.World;
        public static byte[] GetMeshEntity() => s_bruno.Value.Meshes["Body"];
    }
}
