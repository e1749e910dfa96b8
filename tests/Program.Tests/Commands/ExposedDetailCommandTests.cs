/*
 * Checks commands that act through exposed details, the wrappers ExposedPropertyFactory builds,
 * rather than on objects directly. One test sets a leaf value on a light, with undo, redo and
 * replay onto a clone. The other adds, moves and removes items of a layer's list through an event
 * list container.
 */
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;
using Entities.Persistence.Serializer;
using Entities.Pipeline;
using EntitiesUserFunctions.Commands.ExposedDetailCommands;
using Xunit;

namespace Program.Tests.Commands
{
    public class ExposedDetailCommandTests : CommandTestBase
    {
        [Fact]
        public void ExposedPropertySetUndoRedoAndReplayOnACopy()
        {
            var world = EntityFactory.CreateCubeWorld();
            var light = world.RootEntities[0].AddComponent<LightComponent>();
            var mirror = WorldSerializer.Clone(world);

            manager.Do(new SetExposedPropertyCommand(ExposedPropertyFactory.GetProperty<ExposedLeaf>(light, world, "intensity"), 3f));
            Assert.Equal(3f, light.intensity);
            ApplyChangesTo(mirror);
            Assert.Equal(3f, mirror.GetComponentByID<LightComponent>(light.guid).intensity);
            manager.Undo();
            // Undo returns to the light's starting intensity of 1.
            Assert.Equal(1f, light.intensity);
            manager.Redo();
            Assert.Equal(3f, light.intensity);
        }

        [Fact]
        public void EventListAddMoveRemoveUndoAndRedo()
        {
            var world = EntityFactory.LoadNewtonWorld();
            var newton = world.RootEntities[0].GetComponent<NewtonComponent>();
            var clip = new ActorClip(newton);
            world.AddClipPlayer(clip);
            var layer = new TimeActionInstanceLayer("Layer");
            clip.AddLayer(layer);
            // As a property panel holds it: from the clip's full details, which follow their lists.
            var list = ExposedPropertyFactory.GetProperties(clip, world).FindDetail<ExposedEventListContainer>("layers")
                .GetDetailAt<ExposedClassContainer>(0).FindDetail<ExposedEventListContainer>("curveShortcuts");
            var a = new CurveReference { Label = "a" };
            var b = new CurveReference { Label = "b" };

            manager.Do(new AddToExposedEventListContainerCommand(list, a));
            manager.Do(new AddToExposedEventListContainerCommand(list, b));
            // Moves the item at index 0 to index 1, so [a, b] becomes [b, a].
            manager.Do(new MoveInExposedEventListContainerCommand(list, 0, 1));
            Assert.Equal(new[] { b, a }, layer.curveShortcuts);
            manager.Do(new RemoveFromExposedEventListContainerCommand(list, 0));
            Assert.Equal(new[] { a }, layer.curveShortcuts);
            // The first undo puts b back at index 0 ([b, a]) and the second reverses the move ([a,
            // b]). The third removes the added b.
            manager.Undo();
            manager.Undo();
            Assert.Equal(new[] { a, b }, layer.curveShortcuts);
            manager.Undo();
            Assert.Equal(new[] { a }, layer.curveShortcuts);
            manager.Redo();
            Assert.Equal(new[] { a, b }, layer.curveShortcuts);
        }
    }
}
