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

            manager.Do(new SetActiveConstraintCommand(clip, typeof(LocomotionConstraint), false));
            Assert.False(locomotion.isConstraintActive);
            Assert.EndsWith("isConstraintActive", changes[^1].path);
            manager.Do(new SetKneePopFilterStateCommand(clip, false));
            Assert.False(locomotion.useTwistNPopSmoothing);
            manager.Do(new SetSnapSpacingCommand(clip, 0.3f));
            Assert.Equal(0.3f, newton.locomotionComponent.SnapSpacing);

            manager.Do(new RemoveConstraintCommand(locomotion, action));
            Assert.Null(action.GetConstraintById(locomotion.guid));
            manager.Undo();
            Assert.Same(locomotion, action.GetConstraintById(locomotion.guid));
            manager.Undo();
            manager.Undo();
            Assert.True(locomotion.useTwistNPopSmoothing);
            manager.Undo();
            Assert.True(locomotion.isConstraintActive);
            manager.Undo();
            Assert.Null(action.GetConstraintById(locomotion.guid));
            manager.Redo();
            Assert.Same(locomotion, action.GetConstraintById(locomotion.guid));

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
            manager.Redo();
            constraint = (PositionConstraint)body.action.GetFirstConstraintByType(typeof(PositionConstraint));
            string headPath = constraint.sourceComponent.componentPath;

            var hand = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.LEFT_HAND);
            manager.Do(new SetConstraintComponentReferenceCommand(body, constraint, constraint.sourceComponent, hand.transform));
            Assert.NotEqual(headPath, constraint.sourceComponent.componentPath);
            manager.Undo();
            Assert.Equal(headPath, constraint.sourceComponent.componentPath);
        }
    }
}
