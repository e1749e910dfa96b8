/*
 * Checks the world that EntityFactory.LoadNewtonWorld builds. Walking the hierarchy from the first
 * root must reach the humanoid's mapped bones and lead back up to that root. Saving the world to a
 * file and loading it must keep every entity name, in enumeration order.
 */
using System.IO;
using System.Linq;
using Entities;
using Entities.Components;
using Entities.Enumerators;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using Entities.Pipeline;
using EntityTypes.Animation;
using Xunit;

namespace Program.Tests.EntitiesCore
{
    public class WorldTests
    {
        [Fact]
        public void FactoryActorHierarchyWalksFromRootToMappedBones()
        {
            World world = EntityFactory.LoadNewtonWorld();
            Entity root = world.RootEntities[0];
            var all = new AllEntitiesInHierarchyEnumerable(root).ToList();

            Assert.Same(root, all[0]);
            // The humanoid may sit on the root or on any descendant; First throws if no entity in
            // the hierarchy has one.
            var humanoid = root.GetComponent<HumanoidComponent>() ?? all.Select(e => e.GetComponent<HumanoidComponent>()).First(h => h != null);
            Entity hand = humanoid.GetBoneEntity(HumanBodyBone.LeftHand);
            Assert.Contains(hand, all);
            // Following parent links from the hand must end at the same root the enumeration
            // started from, not at some other root of the world.
            var up = hand;
            while (up.parent != null) up = up.parent;
            Assert.Same(root, up);
            Assert.Equal(HumanBodyBone.LeftHand, humanoid.GetBoneEnum(hand));
        }

        [Fact]
        public void WorldSurvivesFileRoundTrip()
        {
            World world = EntityFactory.LoadNewtonWorld();
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".world");
            WorldSerializer.SaveToFile(path, world);
            World loaded = WorldSerializer.LoadFromFileWorld(path);
            File.Delete(path);
            // Names are compared as arrays, so the loaded world must enumerate the same entities
            // in the same order.
            Assert.Equal(Names(world), Names(loaded));
        }

        private static string[] Names(World w) => new AllEntitiesInWorldEnumerable(w).Select(e => e.name).ToArray();
    }
}
