using System.Numerics;
using Entities.Animation;
using Entities.Components;
using Entities.Components.LiveInput;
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
        /// Only X and Z are compared, because the move's Y is checked as the coil's CustomHeight
        /// instead.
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
            // A single move raises two changes.
            Assert.Equal(2, changes.Count);
            // Update retargets the move already done rather than adding a step: one Undo later
            // takes it back whole, and Redo brings back the updated (3, 0).
            move.Update(new Vector3(3f, 0.5f, 0f));
            Assert.Equal(new Vector2(3f, 0f), XZ(coilEntity.transform.localPosition));

            manager.Do(new SetCoilUseCustomHeightCommand(coil, !coil.UseCustomHeight));
            // The toggled value is read back, since the test does not fix the starting one.
            bool changed = coil.UseCustomHeight;
            manager.Undo();
            Assert.NotEqual(changed, coil.UseCustomHeight);
            // This undoes the move, so the coil returns to the origin.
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
            // With both suit and gloves skipped, the calibration has nothing to change.
            manager.Do(new CalibrationCommand(newton, new CommandAPICalibrationInput { skipSuit = true, skipGloves = true }));
            Assert.Empty(changes);
            // A calibration has no undo: undoing it raises no change.
            manager.Undo();
            Assert.Empty(changes);
        }
    }
}
