/*
 * Checks humanoid commands on the Newton actor's humanoid component, each with undo and redo. One
 * test stores and restores a reference pose; the other auto maps bones by a naming convention.
 * AssertSame compares rotations by the absolute dot product, since q and -q give the same
 * rotation.
 */
using System.Linq;
using System.Numerics;
using Entities.Components;
using Entities.Pipeline;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions.Commands.EntityExposedFunctions;
using EntityTypes.Animation;
using Xunit;

namespace Program.Tests.Commands
{
    public class HumanoidCommandTests : CommandTestBase
    {
        readonly HumanoidComponent humanoid =
            EntityFactory.LoadNewtonWorld().RootEntities[0].GetComponent<NewtonComponent>().humanoidComponent;

        static void AssertSame(Quaternion expected, Quaternion actual) =>
            Assert.True(System.MathF.Abs(Quaternion.Dot(expected, actual)) > 0.9999f, $"{expected} != {actual}");

        [Fact]
        public void SetAndRestoreReferencePoseUndoAndRedo()
        {
            var head = humanoid.GetBoneEntity(HumanBodyBone.HEAD).transform;
            var original = head.localRotation;
            // The head is turned 0.7 radians about Y from its loaded rotation, so original and
            // turned are clearly distinct.
            var turned = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.7f) * original;

            head.SetLocalRotation(turned);
            manager.Do(new SetAsReferencePoseCommand(humanoid));
            head.SetLocalRotation(original);
            manager.Do(new RestoreToReferencePoseCommand(humanoid));
            AssertSame(turned, head.localRotation);
            Assert.EndsWith("ApplyPose", changes[^1].path);

            manager.Undo();
            AssertSame(original, head.localRotation);
            manager.Redo();
            AssertSame(turned, head.localRotation);
            // Undoing the restore and then SetAsReferencePose brings back the earlier reference
            // pose, whose head has its loaded rotation, so a new restore yields original.
            manager.Undo();
            manager.Undo();
            manager.Do(new RestoreToReferencePoseCommand(humanoid));
            AssertSame(original, head.localRotation);
        }

        [Fact]
        public void AutoMapFromConventionIsUndoneToTheFormerMapping()
        {
            var before = humanoid.entitybones.ToDictionary(p => p.Key, p => p.Value.entity);
            // Removing the head mapping leaves the auto map something to fill; the snapshot holds
            // the entity it should find.
            humanoid.entitybones.Remove(HumanBodyBone.HEAD);

            manager.Do(new AutoMapFromConventionCommand(humanoid, AutoMapFromConventionCommand.Convention.Jalvorix));
            Assert.Same(before[HumanBodyBone.HEAD], humanoid.entitybones[HumanBodyBone.HEAD].entity);
            manager.Undo();
            Assert.False(humanoid.entitybones.TryGetValue(HumanBodyBone.HEAD, out var head) && head.entity != null);
            manager.Redo();
            Assert.Same(before[HumanBodyBone.HEAD], humanoid.entitybones[HumanBodyBone.HEAD].entity);
        }
    }
}
