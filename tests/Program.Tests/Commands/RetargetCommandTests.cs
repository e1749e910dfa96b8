/*
 * Checks that setting a retargeted skin's target actor and its position offset are undoable
 * commands whose changes replay onto a clone. The character is added as a root before cloning so
 * its components exist in the mirror. There the target is compared by guid, since the mirror holds
 * its own instance of the actor.
 */
using System.Numerics;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Persistence.Serializer;
using Entities.Pipeline;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using Xunit;

namespace Program.Tests.Commands
{
    public class RetargetCommandTests : CommandTestBase
    {
        [Fact]
        public void CustomCharacterTargetAndOffsetUndoRedoAndReplayOnACopy()
        {
            var world = EntityFactory.LoadNewtonWorld();
            var actor = world.RootEntities[0].GetComponent<NewtonComponent>().animatableComponent;
            var character = EntityFactory.CreateAnimatableEntityWithTransform("Character");
            var source = character.AddComponent<RetargetedSkinSourceComponent>();
            var configurations = character.AddComponent<RetargetedSkinConfigurationsComponent>();
            world.AddEntityAsRoot(character);
            var mirror = WorldSerializer.Clone(world);

            manager.Do(new SetRetargetedSkinTargetCommand(source, actor));
            manager.Do(new ChangeRetargetedSkinPositionOffsetCommand(configurations, new Vector3(0f, 0f, 1f)));
            Assert.Same(actor, source.target.component);
            Assert.Equal(new Vector3(0f, 0f, 1f), configurations.PositionOffset);

            ApplyChangesTo(mirror);
            var mirrored = mirror.GetEntityByID(character.guid);
            Assert.Equal(actor.guid, mirrored.GetComponent<RetargetedSkinSourceComponent>().target.component.guid);
            Assert.Equal(new Vector3(0f, 0f, 1f), mirrored.GetComponent<RetargetedSkinConfigurationsComponent>().PositionOffset);

            manager.Undo();
            manager.Undo();
            Assert.Null(source.target.component);
            Assert.Equal(Vector3.Zero, configurations.PositionOffset);
            // Redo re-applies only the target; the offset change stays on the redo stack.
            manager.Redo();
            Assert.Same(actor, source.target.component);
        }
    }
}
