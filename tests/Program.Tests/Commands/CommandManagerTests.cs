/*
 * Checks the undo and redo rules of EntitiesCommandManager using entity renames, whose effect is
 * easy to read back, through the recording manager from CommandTestBase. It also checks that
 * commands reject a wrong type, a missing constraint or a key index outside the curve.
 */
using System;
using Entities.Animation;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Pipeline;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;
using Xunit;

namespace Program.Tests.Commands
{
    public class CommandManagerTests : CommandTestBase
    {
        [Fact]
        public void StackRulesInitialCommandNonUndoableCommandsAndClearedRedo()
        {
            var entity = EntityFactory.CreateCubeWorld().RootEntities[0];
            // With allowUndoInitialCommand off, the first command done can't be undone. The Undo
            // below is a no-op, and "Opened" becomes the baseline name that later undos return to.
            var kept = new EntitiesCommandManager(allowUndoInitialCommand: false);
            kept.Do(new RenameEntityCommand(entity, "Opened"));
            Assert.False(kept.CanUndo);
            kept.Undo();
            Assert.Equal("Opened", entity.name);

            manager.Do(new RenameEntityCommand(entity, "A"));
            manager.Do(new RenameEntityCommand(entity, "B"));
            manager.Undo();
            // A command done with canUndoCommand false is applied but not pushed. Unlike a normal
            // Do, it leaves the redo stack (holding B) intact, and the undo stack keeps only A.
            manager.Do(new RenameEntityCommand(entity, "C"), canUndoCommand: false);
            Assert.True(manager.CanRedo);
            Assert.Single(manager.undoStack);
            manager.Do(new RenameEntityCommand(entity, "D"));
            Assert.False(manager.CanRedo);
            Assert.True(stackUpdates[^1].RedoStackCleared);

            changes.Clear();
            // A command with empty actions raises no property change, yet it is pushed and takes
            // one Undo of its own.
            manager.Do(new GenericActionCommand(() => { }, () => { }, () => { }));
            Assert.Empty(changes);
            manager.Undo();
            manager.Undo();
            Assert.Equal("C", entity.name);
            // The stack now holds only A. The first Undo reverts A to the name seen before it,
            // "Opened"; the second finds an empty stack and does nothing.
            manager.Undo();
            manager.Undo();
            Assert.Equal("Opened", entity.name);
            Assert.False(manager.CanUndo);
        }

        [Fact]
        public void CommandsRefuseWrongTypesAndKeysOutOfRange()
        {
            var world = EntityFactory.LoadNewtonWorld();
            var newton = world.RootEntities[0].GetComponent<NewtonComponent>();
            var clip = new ActorClip(newton);
            var action = clip.AddTimeActionLayerWithTarget("Layer", newton.animatableComponent).typedAction;

            Assert.Throws<Exception>(() => new CreateLayerCommand(clip, typeof(string), "x", null).Do());
            Assert.Throws<Exception>(() => new SetActiveConstraintCommand(clip, typeof(string), true));
            // FloatCurve.Small() starts with no keys (the key tests undo back to zero), so index 0
            // is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => new MoveAnimationKeyCommand(action, FloatCurve.Small(), 0));
            // This clip has no face capture constraint, and constructing the command with a
            // default configuration throws.
            Assert.Throws<InvalidOperationException>(() => new ChangeFaceCaptureConfigurationCommand(clip, default));
            // With no locomotion constraint on the clip, Do reports failure by returning false
            // without throwing.
            Assert.False(new SetActiveConstraintCommand(clip, typeof(Entities.Animation.Constraints.LocomotionConstraint), true).Do());
        }
    }
}
