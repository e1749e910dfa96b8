/*
 * Exercises actor commands through the command manager and its recorded changes, checking state
 * after Do, Undo and Redo. The cases are setting actor-profile data together with the name,
 * copying bone lengths to a Newton whose skeleton lacks some bones, and pairing and unpairing a
 * Newton with a body-capture suit. All entities come from EntityFactory.
 */
using System.Collections.Generic;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.ActorProfile;
using EntitiesUserFunctions.Commands.LiveInputPairing;
using EntityTypes.Animation;
using EntityTypes.Color;
using Xunit;

namespace Program.Tests.Commands
{
    public class ActorCommandTests : CommandTestBase
    {
        [Fact]
        public void ActorProfileDataAndNameAreSetAndUndoneTogether()
        {
            var actor = EntityFactory.CreateEntityWithActorProfile();
            var profile = actor.GetComponent<ActorProfileComponent>();
            string oldName = actor.name;
            float oldHeight = profile.totalHeight;
            // Only TotalHeight appears in the dimension map, so the test follows that one
            // dimension alongside the name.
            var data = new ActorProfileData("Ann", profile.color,
                new Dictionary<ActorProfileHelper.Dimension, float> { [ActorProfileHelper.Dimension.TotalHeight] = 1.9f });

            manager.Do(new SetActorProfileDataAndNameCommand(actor, data));
            Assert.Equal("Ann", actor.name);
            Assert.Equal(1.9f, profile.totalHeight);
            // One command records two changes, and the rename is the second of them, which is why
            // index 1 is checked.
            Assert.Equal(2, changes.Count);
            Assert.EndsWith("entityRename", changes[1].path);

            // A single Undo restores both name and height, so the two settings form one step on
            // the undo stack.
            manager.Undo();
            Assert.Equal(oldName, actor.name);
            Assert.Equal(oldHeight, profile.totalHeight);
            manager.Redo();
            Assert.Equal("Ann", actor.name);
            Assert.Equal(1.9f, profile.totalHeight);
        }

        [Fact]
        public void LengthsAreCopiedToACustomNewtonThatLacksSomeBones()
        {
            var actor = EntityFactory.CreateEntityWithActorProfile();
            var profile = actor.GetComponent<ActorProfileComponent>();
            // Height is set to 2.1 and applied to the skeleton, so the actor's bone scales differ
            // from the loaded Newton's and a copy becomes visible.
            profile.SetDimension(ActorProfileHelper.Dimension.TotalHeight, 2.1f);
            profile.ApplyProfileToSkeleton();
            var custom = EntityFactory.LoadNewtonWorld().RootEntities[0].GetComponent<NewtonComponent>();
            var humanoid = custom.humanoidComponent;
            // Clearing the left toes and left hand leaves a humanoid with missing bones; the copy
            // must cope with them and still reach the right hand's first child.
            humanoid.SetBoneEntityReference(HumanBodyBone.LeftToes, null);
            humanoid.SetBoneEntityReference(HumanBodyBone.LeftHand, null);
            var customFinger = humanoid.GetBoneEntity(HumanBodyBone.RightHand).GetChild(0).transform;
            var before = customFinger.localScale;

            profile.CopyLengthsToNewton(custom);
            var tallFinger = actor.GetComponent<HumanoidComponent>().GetBoneEntity(HumanBodyBone.RightHand).GetChild(0).transform;
            Assert.NotEqual(before, customFinger.localScale);
            // The custom finger must end with the same local scale as the matching finger on the
            // profiled actor.
            Assert.Equal(tallFinger.localScale, customFinger.localScale);
        }

        [Fact]
        public void BodyCapturePairingAndUnpairingUndoAndRedo()
        {
            var world = EntityFactory.LoadNewtonWorld();
            var newton = world.RootEntities[0].GetComponent<NewtonComponent>();
            var suitEntity = EntityFactory.CreateAnimatableEntityWithTransform("Suit");
            var suit = suitEntity.AddComponent<SmartsuitProComponent>();
            world.AddEntityAsRoot(suitEntity);
            var suitAnimatable = suitEntity.GetComponent<AnimatableComponent>();
            // The world gets a suit live action aimed at the suit's animatable key, and a live
            // clip for the Newton, before pairing is tried.
            var action = new SmartsuitProLiveAction("Suit", "S1", suitAnimatable) { liveTargetReferenceKey = suit.animatableKey };
            action.AddReference(suit.animatableKey, suitAnimatable);
            world.AddLiveAction(action);
            world.AddLiveClip(new LiveActorClip(newton) { name = "Live" });

            manager.Do(new PairNewtonWithBodyCaptureCommand(world, newton, suit));
            Assert.True(newton.IsPairedToBodyCapture());
            Assert.NotEmpty(changes);
            manager.Undo();
            Assert.False(newton.IsPairedToBodyCapture());
            manager.Redo();
            Assert.True(newton.IsPairedToBodyCapture());

            // Unpairing is its own command, and its Undo brings back the pairing made above.
            manager.Do(new UnpairNewtonFromBodyCaptureCommand(world, newton));
            Assert.False(newton.IsPairedToBodyCapture());
            manager.Undo();
            Assert.True(newton.IsPairedToBodyCapture());
        }
    }
}
