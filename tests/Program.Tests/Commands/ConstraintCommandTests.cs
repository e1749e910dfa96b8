/*
 * Drives constraint commands against an actor clip on the loaded Newton world, with one body layer
 * targeting the actor's animatable component. xUnit makes a fresh instance per test, so the
 * constructor rebuilds world, clip and layer each time. Its two constraints are added directly,
 * outside the manager, and never appear on the undo stack. Tests check that undo restores the same
 * constraint instance or the prior value, and that constraints with a snap or with foot targets
 * put bones where expected.
 */
using System;
using System.Numerics;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Persistence;
using Entities.Pipeline;
using EntityTypes.Animation;
using EntitiesUserFunctions.Commands;
using Xunit;

namespace Program.Tests.Commands
{
    public class ConstraintCommandTests : CommandTestBase
    {
        readonly World world = EntityFactory.LoadNewtonWorld();
        readonly NewtonComponent newton;
        readonly ActorClip clip;
        readonly TimeActionInstanceLayer body = new TimeActionInstanceLayer("Body");

        public ConstraintCommandTests()
        {
            newton = world.RootEntities[0].GetComponent<NewtonComponent>();
            clip = new ActorClip(newton) { name = "Take" };
            world.AddClipPlayer(clip);
            body.SetMainTarget(newton.animatableComponent);
            clip.AddLayer(body);
            // Added directly, so this FootKinematicConstraint has no constrained component, and
            // the foot test has to skip past it.
            body.action.AddConstraint(new FootKinematicConstraint());
            body.action.AddConstraint(new ToeBendConstraint());
        }

        [Fact]
        public void CreateActivateFilterAndRemoveConstraintsUndoAndRedo()
        {
            var action = body.action;
            manager.Do(new CreateConstraintCommand(action, typeof(LocomotionConstraint)));
            var locomotion = (LocomotionConstraint)action.GetFirstConstraintByType(typeof(LocomotionConstraint));
            Assert.NotNull(locomotion);

            // The constraint is found by clip and constraint type, not by instance; the last
            // recorded change targets its isConstraintActive property.
            manager.Do(new SetActiveConstraintCommand(clip, typeof(LocomotionConstraint), false));
            Assert.False(locomotion.isConstraintActive);
            Assert.EndsWith("isConstraintActive", changes[^1].path);
            manager.Do(new SetKneePopFilterStateCommand(clip, false));
            Assert.False(locomotion.useTwistNPopSmoothing);
            manager.Do(new SetSnapSpacingCommand(clip, 0.3f));
            Assert.Equal(0.3f, newton.locomotionComponent.SnapSpacing);

            manager.Do(new RemoveConstraintCommand(locomotion, action));
            Assert.Null(action.GetConstraintById(locomotion.guid));
            // Undos run back through remove, snap spacing, knee-pop filter, activation and
            // creation. Undoing the removal brings back the same instance.
            manager.Undo();
            Assert.Same(locomotion, action.GetConstraintById(locomotion.guid));
            manager.Undo();
            manager.Undo();
            Assert.True(locomotion.useTwistNPopSmoothing);
            manager.Undo();
            Assert.True(locomotion.isConstraintActive);
            manager.Undo();
            Assert.Null(action.GetConstraintById(locomotion.guid));
            // Redo of the creation re-adds the very instance that undo removed.
            manager.Redo();
            Assert.Same(locomotion, action.GetConstraintById(locomotion.guid));

            // The face constraint is added outside the manager. The next Do clears the remaining
            // redo entries, and its undo reverts only the configuration.
            var face = new FaceCaptureConstraint();
            action.AddConstraint(face);
            manager.Do(new ChangeFaceCaptureConfigurationCommand(clip, new FaceCorrectionConfiguration { JawMult = 1.5f }));
            Assert.Equal(1.5f, face.Configuration.JawMult);
            manager.Undo();
            Assert.Equal(FaceCorrectionConfiguration.DEFAULT.JawMult, face.Configuration.JawMult);
        }

        [Fact]
        public void AddConstraintAndSetItsComponentReference()
        {
            var hips = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.HIPS);
            var head = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.HEAD);
            manager.Do(new AddConstraintCommand(clip, body, typeof(PositionConstraint), hips.transform, head.transform));
            var constraint = (PositionConstraint)body.action.GetFirstConstraintByType(typeof(PositionConstraint));
            Assert.NotNull(constraint);
            manager.Undo();
            Assert.Null(body.action.GetFirstConstraintByType(typeof(PositionConstraint)));
            // After redo the constraint is looked up afresh, so the test doesn't rely on the
            // earlier reference.
            manager.Redo();
            constraint = (PositionConstraint)body.action.GetFirstConstraintByType(typeof(PositionConstraint));
            string headPath = constraint.sourceComponent.componentPath;

            var hand = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.LEFT_HAND);
            // Undo must bring back exactly the earlier componentPath of the source reference.
            manager.Do(new SetConstraintComponentReferenceCommand(body, constraint, constraint.sourceComponent, hand.transform));
            Assert.NotEqual(headPath, constraint.sourceComponent.componentPath);
            manager.Undo();
            Assert.Equal(headPath, constraint.sourceComponent.componentPath);
        }

        [Fact]
        public void ARotationConstraintAddedWithSnapKeepsTheHandWhereItWas()
        {
            var hand = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.LEFT_HAND).transform;
            var head = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.HEAD).transform;
            head.SetWorldRotation(Quaternion.CreateFromYawPitchRoll(0.7f, 0.3f, -0.2f));
            var pose = hand.rotation;
            // With the trailing true, executing the constraint must leave the hand at its current
            // world rotation despite the turned head. The dot check takes the absolute value
            // because q and -q are the same rotation.
            manager.Do(new AddConstraintCommand(clip, body, typeof(RotationConstraint), hand, head, true));
            body.action.GetFirstConstraintByType<RotationConstraint>().Execute(body.animatables.ToArray());
            Assert.True(Math.Abs(Quaternion.Dot(pose, hand.rotation)) > 0.9999f);
        }

        [Fact]
        public void FootKinematicsBringEachFootToItsOwnTarget()
        {
            var humanoid = newton.humanoidComponent;
            manager.Do(new AddConstraintCommand(clip, body, typeof(FootKinematicConstraint), humanoid));
            // The constructor's FootKinematicConstraint has an empty constrainedComponent path, so
            // GetFirstConstraintByType could return it. FindConstraint picks the one the command
            // bound to the humanoid.
            var feet = (FootKinematicConstraint)body.action.FindConstraint(c => c is FootKinematicConstraint f && !string.IsNullOrEmpty(f.constrainedComponent.componentPath));
            var left = humanoid.GetBoneEntity(HumanBodyBone.LEFT_FOOT).transform;
            var right = humanoid.GetBoneEntity(HumanBodyBone.RIGHT_FOOT).transform;
            feet.RootPosition = newton.entity.root.transform.position;
            // The two targets differ in the sign of x (+0.1 and -0.1). A foot reaching the other
            // foot's target, or both feet reaching one target, fails the 0.001 check.
            feet.LeftFootPosition = left.position + new Vector3(0.1f, 0.1f, 0.1f);
            feet.RightFootPosition = right.position + new Vector3(-0.1f, 0.1f, 0.1f);
            feet.Execute(body.animatables.ToArray());
            Assert.True(Vector3.Distance(left.position, feet.LeftFootPosition) < 0.001f);
            Assert.True(Vector3.Distance(right.position, feet.RightFootPosition) < 0.001f);
        }
    }
}
