/*
 * Runs device commands for a Coil Pro and a Newton actor through the command manager from
 * CommandTestBase, then checks the world, the recorded property changes and the undo/redo stack.
 * Each test builds its own world with EntityFactory and applies every command through manager.Do.
 * Undo and Redo then step back and forth through those commands in stack order.
 */
using System.Numerics;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using Entities.Pipeline;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.CoilPro;
using EntityTypes.CommandApiTypes;
using Xunit;

namespace Program.Tests.Commands
{
    public class DeviceCommandTests : CommandTestBase
    {
        /// <summary>
        /// Drops Y so the coil's floor position can be checked apart from its height, which the
        /// move command puts in CustomHeight rather than the transform.
        /// </summary>
        static Vector2 XZ(Vector3 v) => new Vector2(v.X, v.Z);

        [Fact]
        public void CoilMovesContinuouslyAndItsHeightSettingsUndoAndRedo()
        {
            var world = EntityFactory.LoadNewtonWorld();
            var coilEntity = EntityFactory.CreateCoilPro();
            world.AddEntityAsRoot(coilEntity);
            var coil = coilEntity.GetComponent<CoilProComponent>();
            world.AddLiveAction(coil.CreateNewLiveAction(null));

            var move = new MoveCoilProCommand(coil, new Vector3(1f, 0.5f, 2f));
            manager.Do(move);
            Assert.Equal(new Vector2(1f, 2f), XZ(coilEntity.transform.localPosition));
            Assert.Equal(0.5f, coil.CustomHeight);
            // One move that also sets a height records exactly two property changes.
            Assert.Equal(2, changes.Count);
            // Update retargets the command already on the stack; the later single Undo returns the
            // coil from (3, 0) to the origin, so updates share the original move's undo step.
            move.Update(new Vector3(3f, 0.5f, 0f));
            Assert.Equal(new Vector2(3f, 0f), XZ(coilEntity.transform.localPosition));

            manager.Do(new SetCoilUseCustomHeightCommand(coil, !coil.UseCustomHeight));
            // Reads the flag after toggling it, so the undo check holds whichever value the coil
            // started with.
            bool changed = coil.UseCustomHeight;
            // First Undo reverts the height toggle, second reverts the move, and Redo restores the
            // updated end (3, 0), not the first target (1, 2).
            manager.Undo();
            Assert.NotEqual(changed, coil.UseCustomHeight);
            manager.Undo();
            Assert.Equal(Vector2.Zero, XZ(coilEntity.transform.localPosition));
            manager.Redo();
            Assert.Equal(new Vector2(3f, 0f), XZ(coilEntity.transform.localPosition));
        }

        [Fact]
        public void AddingTheCoilToALiveClipIsUndoneAndRedone()
        {
            var world = EntityFactory.LoadNewtonWorld();
            var coilEntity = EntityFactory.CreateCoilPro();
            world.AddEntityAsRoot(coilEntity);
            var coil = coilEntity.GetComponent<CoilProComponent>();
            var liveAction = coil.CreateNewLiveAction(null);
            world.AddLiveAction(liveAction);
            // Index 0 is expected to be the loaded Newton actor, not the coil added after it.
            var clip = new LiveActorClip(world.RootEntities[0].GetComponent<NewtonComponent>());

            manager.Do(new LiveActorClipAddCoilCommand(clip, coilEntity, liveAction));
            Assert.Same(coil, clip.PairedCoilPro.component);
            manager.Undo();
            Assert.Null(clip.PairedCoilPro.component);
            manager.Redo();
            Assert.Same(coil, clip.PairedCoilPro.component);
        }

        [Fact]
        public void CalibrationSkippingSuitAndGlovesChangesNothingAndIsNotUndone()
        {
            var world = EntityFactory.LoadNewtonWorld();
            var newton = world.RootEntities[0].GetComponent<NewtonComponent>();
            // With both suit and gloves skipped, the command is expected to record no property
            // change.
            manager.Do(new CalibrationCommand(newton, new CommandAPICalibrationInput { skipSuit = true, skipGloves = true }));
            Assert.Empty(changes);
            // A calibration has no undo: undoing it raises no change.
            manager.Undo();
            Assert.Empty(changes);
        }

        [Fact]
        public void CoilMovesItsActorWhenTheActorsClipHasNoRootLayerYet()
        {
            var world = new World();
            var actor = EntityFactory.CreateEntityWithActorProfile();
            world.AddEntityAsRoot(actor);
            var newton = actor.GetComponent<NewtonComponent>();
            var coilEntity = EntityFactory.CreateCoilPro();
            world.AddEntityAsRoot(coilEntity);
            var coil = coilEntity.GetComponent<CoilProComponent>();
            // A take whose only layer is the coil's: the actor is attached to the coil.
            var clip = new ActorClip(newton) { name = "Take" };
            var coilLayer = new TimeActionInstanceLayer("Coil Pro");
            clip.AddLayer(coilLayer);
            coilLayer.SetMainTarget(coilEntity.GetComponent<Entities.Components.Animation.AnimatableComponent>());
            coilLayer.action.AddConstraint(new SmartglovesCoilProConstraint());
            world.AddClipPlayer(clip);
            world.SetActiveClip(clip);
            // Precondition: the clip starts without a root layer.
            Assert.Null(clip.GetRootLayer());

            var move = new MoveCoilProCommand(coil, new Vector3(1f, 0f, 2f));
            manager.Do(move);
            // The move itself gives the clip a root layer.
            Assert.NotNull(clip.GetRootLayer());
            Assert.True(move.Update(new Vector3(3f, 0f, 0f)));
            // The actor's root, not the coil, ends at (3, 0) in world space, so the actor follows
            // the attached coil.
            Assert.Equal(new Vector2(3f, 0f), XZ(newton.entity.root.transform.position));
        }
    }
}
