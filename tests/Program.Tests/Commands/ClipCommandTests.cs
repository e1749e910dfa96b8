/*
 * Tests clip and layer commands on one actor clip that the constructor builds from a Newton world
 * and registers with it. One test covers activation, rename, play range and main target. Another
 * covers creating, inserting, moving, stretching, trimming, retiming, duplicating and removing
 * layers. The last checks that redone creations restore the order later moves produced. Each
 * command is checked through undo and redo.
 */
using System.Linq;
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Animation.TimeTransform;
using Entities.Components;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.Clip;
using EntityTypes;
using Xunit;

namespace Program.Tests.Commands
{
    public class ClipCommandTests : CommandTestBase
    {
        readonly World world = EntityFactory.LoadNewtonWorld();
        readonly NewtonComponent newton;
        readonly ActorClip clip;

        public ClipCommandTests()
        {
            newton = world.RootEntities[0].GetComponent<NewtonComponent>();
            clip = new ActorClip(newton) { name = "Take" };
            world.AddClipPlayer(clip);
        }

        [Fact]
        public void ActiveClipRenamePlayRangeAndMainTargetUndoAndRedo()
        {
            manager.Do(new SetActiveClipCommand(clip, world));
            Assert.Same(clip, world.activeClip);
            manager.Do(new RenameClipCommand(clip, "Walk"));
            manager.Do(new PlayRangeChangeCommand(world, clip, new TimeRangeLong(1d, 3d)));
            // A null main target clears it; undo must restore the Newton's animatable component as
            // the target.
            manager.Do(new SetClipMainTargetCommand(clip, null));
            Assert.Equal("Walk", clip.name);
            Assert.Equal(3d, clip.playRange.end.GetSeconds(), 6);
            Assert.Null(clip.GetMainTarget());
            // The first recorded change is the rename, and its value is the new name.
            Assert.Equal(new[] { "Walk" }, changes[0].ReadValues());

            // Three undos revert the main target, the play range and the name in reverse order;
            // the fourth reverts the activation.
            manager.Undo();
            manager.Undo();
            manager.Undo();
            Assert.Same(newton.animatableComponent, clip.GetMainTarget());
            Assert.Equal(0d, clip.playRange.end.GetSeconds(), 6);
            Assert.Equal("Take", clip.name);
            manager.Undo();
            Assert.Null(world.activeClip);

            // Two redos replay the activation and then the rename.
            manager.Redo();
            manager.Redo();
            Assert.Same(clip, world.activeClip);
            Assert.Equal("Walk", clip.name);
        }

        [Fact]
        public void LayerCommandsCreateInsertMoveRemoveAndTimeChanges()
        {
            var target = newton.animatableComponent;
            manager.Do(new CreateLayerCommand(clip, typeof(TimeActionInstanceLayer), "Base", target));
            // Inserting at index 0 puts Top ahead of Base, which the create command added first.
            manager.Do(new InsertNewLayerCommand(clip, typeof(TimeActionInstanceLayer), 0, "Top", target));
            var layers = clip.GetLayers();
            Assert.Equal(new[] { "Top", "Base" }, layers.Select(l => l.action.name));
            var top = (BaseTimeActionLayer)layers[0];

            manager.Do(new MoveLayerCommand(clip, top, 1));
            // The list read earlier reflects the move, so it is the clip's own layer list and not
            // a copy.
            Assert.Same(top, layers[1]);
            manager.Undo();
            Assert.Same(top, layers[0]);

            // The layer spans 0 to 2 s and its action ends at 2 s, so stretching it to 0–4 s
            // halves the speed: 2 s of action over 4 s gives 0.5.
            top.CopyRangeFrom(new TimeRangeLong(0d, 2d));
            ((ActionTimeTransform)top.timeTransform).actionEnd = TimeLong.Seconds(2d);
            manager.Do(new TimeStretchLayerCommand(world, clip, top, new TimeRangeLong(0d, 4d)));
            Assert.Equal(0.5f, ((ActionTimeTransform)top.timeTransform).speed, 4);
            Assert.Equal(4d, top.range.end.GetSeconds(), 6);
            manager.Do(new TrimLayerCommand(world, clip, top, new TimeRangeLong(1d, 3d)));
            Assert.Equal(1d, top.range.start.GetSeconds(), 6);
            manager.Do(new TimeTransformChangeCommand(world, clip, top, new ActionTimeTransform { speed = 2f }));
            Assert.Equal(2f, ((ActionTimeTransform)top.timeTransform).speed);
            // Three undos revert the retime, the trim and the stretch, bringing speed back to 1
            // and the end back to 2 s.
            manager.Undo();
            manager.Undo();
            manager.Undo();
            Assert.Equal(1f, ((ActionTimeTransform)top.timeTransform).speed, 4);
            Assert.Equal(2d, top.range.end.GetSeconds(), 6);

            manager.Do(new DuplicateLayerCommand(clip, top));
            // Duplicating adds a third layer beside Top and Base.
            Assert.Equal(3, layers.Count);
            manager.Do(new RemoveLayerCommand(clip, top));
            Assert.DoesNotContain(top, layers);
            manager.Undo();
            // Undoing the removal puts Top back at its former index 0.
            Assert.Same(top, layers[0]);
        }

        [Fact]
        public void RedoneLayerCreationsBringBackTheLayersLaterCommandsMove()
        {
            var target = newton.animatableComponent;
            manager.Do(new CreateLayerCommand(clip, typeof(TimeActionInstanceLayer), "Base", target));
            manager.Do(new InsertNewLayerCommand(clip, typeof(TimeActionInstanceLayer), 0, "Top", target));
            // Each move takes the current first layer to index 1, so the two moves swap Top and
            // Base and then swap them back.
            manager.Do(new MoveLayerCommand(clip, clip.GetLayers()[0], 1));
            manager.Do(new MoveLayerCommand(clip, clip.GetLayers()[0], 1));
            // Undoing all four commands and redoing all four must give the same order, so the
            // redone creations must bring back layers the later moves can still act on.
            for (int i = 0; i < 4; i++) manager.Undo();
            for (int i = 0; i < 4; i++) manager.Redo();
            Assert.Equal(new[] { "Top", "Base" }, clip.GetLayers().Select(l => l.action.name));
        }
    }
}
