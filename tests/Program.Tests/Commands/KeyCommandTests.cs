/*
 * Checks key editing commands on a float curve stored as "weight" under the layer action's target
 * reference key. Each test instance loads its own world, clip and layer. MirrorCurve finds the
 * same curve in a cloned world by action guid and curve path, so replayed key changes can be
 * compared. Adding, moving, removing, bool edits and clear-then-add are each checked through undo
 * and redo.
 */
using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using Entities.Pipeline;
using EntitiesUserFunctions.Commands;
using EntityTypes;
using Xunit;

namespace Program.Tests.Commands
{
    public class KeyCommandTests : CommandTestBase
    {
        readonly World world = EntityFactory.LoadNewtonWorld();
        readonly TimeActionInstanceLayer layer = new TimeActionInstanceLayer("Keys");
        readonly FloatCurve curve = FloatCurve.Small();

        public KeyCommandTests()
        {
            var newton = world.RootEntities[0].GetComponent<NewtonComponent>();
            var clip = new ActorClip(newton) { name = "Take" };
            world.AddClipPlayer(clip);
            layer.SetMainTarget(newton.animatableComponent);
            clip.AddLayer(layer);
            layer.typedAction.AddFCurve(layer.typedAction.targetReferenceKey, "weight", curve);
        }

        FloatCurve MirrorCurve(World mirror) =>
            (FloatCurve)((TimeAction)mirror.GetActionById(layer.action.guid)).GetFCurve(curve.path);

        [Fact]
        public void AddMoveRemoveKeysUndoRedoAndReplayOnACopy()
        {
            var action = layer.typedAction;
            var mirror = WorldSerializer.Clone(world);
            manager.Do(new AddAnimationKeyCommand(action, curve, TimeLong.Seconds(1d), 5f));
            // A second key at the same time replaces the value (5 becomes 7) instead of adding a
            // key; the key at 3 s then brings the count to 2.
            manager.Do(new AddAnimationKeyCommand(action, curve, TimeLong.Seconds(1d), 7f));
            manager.Do(new AddAnimationKeyCommand(action, curve, TimeLong.Seconds(3d), 1f));
            // Moves index 1, the 3 s key, to 2 s with value 4.
            manager.Do(new MoveAnimationKeyCommand(action, curve, 1, TimeLong.Seconds(2d), 4f));
            Assert.Equal(2, curve.keyCount);
            Assert.Equal(7f, curve.GetKeyValue(0));
            Assert.Equal(2d, curve.GetKeyTime(1).GetSeconds(), 6);

            ApplyChangesTo(mirror);
            var mirrored = MirrorCurve(mirror);
            Assert.Equal(2, mirrored.keyCount);
            Assert.Equal(7f, mirrored.GetKeyValue(0));
            Assert.Equal(4f, mirrored.GetKeyValue(1));

            manager.Do(new RemoveAnimationKeyCommand(action, curve, 0));
            Assert.Equal(1, curve.keyCount);
            // Undos in turn: the removal (2 keys), the move (keys at 1 s and 3 s), then the 3 s
            // add (1 key). The next undo brings back 5 at 1 s, and redo re-applies 7.
            manager.Undo();
            manager.Undo();
            manager.Undo();
            Assert.Equal(1, curve.keyCount);
            manager.Undo();
            Assert.Equal(5f, curve.GetKeyValue(0));
            manager.Redo();
            Assert.Equal(7f, curve.GetKeyValue(0));
        }

        [Fact]
        public void EditBoolCurveAndClearAndAddKeyUndoAndRedo()
        {
            var action = layer.typedAction;
            var add = new List<EditCurveOperation> { EditCurveOperation.GetAddCurveOperation(TimeLong.Seconds(1d), true) };
            manager.Do(new EditBoolCurveCommand(action, curve, add));
            Assert.Equal(1, curve.keyCount);
            Assert.True(curve.GetKeyBoolValue(0));
            // The command fills in the add operation's keyReference, so it is read only after Do
            // and passed by ref to build the move.
            var key = add[0].keyReference;
            var move = new List<EditCurveOperation> { EditCurveOperation.GetMoveCurveOperation(ref key, TimeLong.Seconds(2d)) };
            manager.Do(new EditBoolCurveCommand(action, curve, move));
            Assert.Equal(2d, curve.GetKeyTime(0).GetSeconds(), 6);
            Assert.EndsWith("MoveKey_FCURVE", changes[^1].path);

            // Clearing and adding is one command, so a single undo restores the moved key at 2 s.
            manager.Do(new ClearCurveAndAddKeyCommand(action, curve, TimeLong.Seconds(5d), 0f));
            Assert.Equal(1, curve.keyCount);
            Assert.Equal(5d, curve.GetKeyTime(0).GetSeconds(), 6);
            manager.Undo();
            Assert.Equal(2d, curve.GetKeyTime(0).GetSeconds(), 6);
            manager.Undo();
            Assert.Equal(1d, curve.GetKeyTime(0).GetSeconds(), 6);
            // The last undo removes the added key, leaving the curve as empty as it started.
            manager.Undo();
            Assert.Equal(0, curve.keyCount);
            manager.Redo();
            Assert.Equal(1, curve.keyCount);
        }
    }
}
