/*
 * Tests two composite commands. A bundle of a rename and a move is done, undone and redone as one
 * step. A bake writes a layer from one actor clip into another and makes that clip active.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities.Animation;
using Entities.Components;
using Entities.Pipeline;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.Transform;
using EntitiesUserFunctions.Interfaces;
using Xunit;

namespace Program.Tests.Commands
{
    public class BundleCommandTests : CommandTestBase
    {
        [Fact]
        public void BundledListRaisesEachChildsChangeAndUndoesThemAll()
        {
            var world = EntityFactory.CreateCubeWorld();
            var entity = world.RootEntities[0];
            manager.Do(new BundledListCommand(new List<ICommand>
            {
                new RenameEntityCommand(entity, "Box"),
                new TransformPositionCommand(entity.transform, Vector3.UnitX, true),
            }));
            // Changes are raised in the children's order, so the path tails read the rename before
            // the position change.
            Assert.Equal(new[] { "entityRename", "tp" }, changes.Select(c => c.path.Split('/').Last()));

            manager.Undo();
            Assert.Equal("Cube", entity.name);
            Assert.Equal(Vector3.Zero, entity.transform.localPosition);
            manager.Redo();
            Assert.Equal("Box", entity.name);
            Assert.Equal(Vector3.UnitX, entity.transform.localPosition);
            // Do, Undo and Redo each update the stack once, giving three updates in total.
            Assert.Equal(3, stackUpdates.Count);
        }

        [Fact]
        public void BakeWritesALayerIntoTheTargetClipAndUndoTakesItOut()
        {
            var world = EntityFactory.LoadNewtonWorld();
            var newton = world.RootEntities[0].GetComponent<NewtonComponent>();
            var source = new ActorClip(newton) { name = "Source" };
            var target = new ActorClip(newton) { name = "Target" };
            world.AddClipPlayer(source);
            world.AddClipPlayer(target);

            manager.Do(new BakeClipCommand(world, source, newton.animatableComponent, target));
            var baked = Assert.Single(target.GetLayers());
            Assert.True(baked.action.baseFCurves.count > 0);
            // Baking also makes the target the active clip; Undo removes the layer and leaves no
            // clip active, and Redo brings the layer back.
            Assert.Same(target, world.activeClip);
            manager.Undo();
            Assert.Empty(target.GetLayers());
            Assert.Null(world.activeClip);
            manager.Redo();
            Assert.Single(target.GetLayers());
        }
    }
}
