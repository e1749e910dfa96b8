/*
 * Checks transform, rename, component and visibility commands on cube-world entities: each Do
 * changes the live entity, and undo and redo walk the stack. Changes recorded by CommandTestBase
 * are replayed onto a clone made by WorldSerializer.Clone. Replay finds objects by guid, so the
 * clone is taken before the commands, and any entity it must hold is added to the world first. One
 * test checks where a child lands under a rotated, unevenly scaled parent.
 */
using System;
using System.Linq;
using System.Numerics;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper.Enums;
using Entities.Persistence.Serializer;
using Entities.Pipeline;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.Transform;
using Xunit;

namespace Program.Tests.Commands
{
    public class EntityCommandTests : CommandTestBase
    {
        [Fact]
        public void TransformCommandsMoveRotateScaleAndResetAndTheirChangesReplayOnACopy()
        {
            var world = EntityFactory.CreateCubeWorld();
            var mirror = WorldSerializer.Clone(world);
            var transform = world.RootEntities[0].transform;
            var rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5f);

            manager.Do(new TransformPositionCommand(transform, new Vector3(1, 2, 3), true));
            manager.Do(new TransformRotationCommand(transform, rotation, true));
            manager.Do(new TransformScaleCommand(transform, new Vector3(2, 2, 2)));
            Assert.Equal(new Vector3(1, 2, 3), transform.localPosition);
            Assert.Equal(new Vector3(2, 2, 2), transform.localScale);
            // There is one change per command. The position change's path ends in "tp", and its
            // first read value is the new position.
            Assert.Equal(3, changes.Count);
            Assert.EndsWith("tp", changes[0].path);
            Assert.Equal(new Vector3(1, 2, 3), changes[0].ReadValues()[0]);

            ApplyChangesTo(mirror);
            var mirrored = mirror.RootEntities[0].transform;
            Assert.Equal(new Vector3(1, 2, 3), mirrored.localPosition);
            Assert.True(Quaternion.Dot(rotation, mirrored.localRotation) > 0.9999f);
            Assert.Equal(new Vector3(2, 2, 2), mirrored.localScale);

            manager.Do(new TransformScaleResetCommand(transform));
            Assert.Equal(Vector3.One, transform.localScale);
            manager.Undo();
            Assert.Equal(new Vector3(2, 2, 2), transform.localScale);
            // These undos revert scale, rotation and position in reverse order, back to the fresh
            // cube's zero position and identity rotation. Undo records a change too, carrying the
            // zero vector, so a copy could follow it.
            manager.Undo();
            manager.Undo();
            manager.Undo();
            Assert.Equal(Vector3.Zero, transform.localPosition);
            Assert.Equal(Quaternion.Identity, transform.localRotation);
            Assert.Equal(Vector3.Zero, changes.Last().ReadValues()[0]);
            // Redo re-applies only the position, leaving rotation and scale on the redo stack.
            manager.Redo();
            Assert.Equal(new Vector3(1, 2, 3), transform.localPosition);
            Assert.True(manager.CanRedo);
        }

        [Fact]
        public void AChildOfARotatedUnevenlyScaledParentSitsWhereItsWorldMatrixPutsIt()
        {
            var world = EntityFactory.CreateCubeWorld();
            var parent = world.RootEntities[0].transform;
            var child = EntityFactory.CreateEntityWithTransform("Child");
            child.SetParent(parent.entity);

            manager.Do(new TransformRotationCommand(parent, Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2), true));
            manager.Do(new TransformScaleCommand(parent, new Vector3(2, 1, 1)));
            manager.Do(new TransformPositionCommand(child.transform, new Vector3(1, 0, 0), true));
            // Worked case: the child's local (1,0,0) is scaled by the parent's (2,1,1) to (2,0,0).
            // A +90° turn about Y in System.Numerics then gives (0,0,-2), and with the parent at
            // the origin that is the world position. This only holds if scale is applied before
            // rotation.
            Assert.True(Vector3.Distance(new Vector3(0, 0, -2), child.transform.position) < 1e-5f, child.transform.position.ToString());
            // The stored position must agree with the world matrix applied to the local origin.
            Assert.True(Vector3.Distance(child.transform.TransformPoint(Vector3.Zero), child.transform.position) < 1e-5f);
        }

        [Fact]
        public void RenameAddRemoveComponentAndVisibilityUndoAndRedo()
        {
            var world = EntityFactory.CreateCubeWorld();
            var entity = EntityFactory.CreateAnimatableEntityWithTransform("Box");
            // Added as a root before cloning, so the mirror holds it and the rename can be
            // replayed by guid.
            world.AddEntityAsRoot(entity);
            var mirror = WorldSerializer.Clone(world);

            manager.Do(new RenameEntityCommand(entity, "Crate"));
            Assert.Equal("Crate", entity.name);
            ApplyChangesTo(mirror);
            Assert.Equal("Crate", mirror.GetEntityByID(entity.guid).name);

            manager.Do(new AddComponentCommand(entity, typeof(LightComponent)));
            var added = entity.GetComponent<LightComponent>();
            Assert.NotNull(added);
            manager.Undo();
            Assert.Null(entity.GetComponent<LightComponent>());
            // Undo and redo of the add keep the same component instance rather than creating a new
            // one.
            manager.Redo();
            Assert.Same(added, entity.GetComponent<LightComponent>());

            manager.Do(new RemoveComponentCommand(added));
            Assert.Null(entity.GetComponent<LightComponent>());
            manager.Undo();
            Assert.Same(added, entity.GetComponent<LightComponent>());

            var animatable = entity.GetComponent<AnimatableComponent>();
            manager.Do(new ChangeEntityVisibilityCommand(animatable, EntityVisibilityState.HIDE));
            Assert.Equal(EntityVisibilityState.HIDE, animatable.entityVisibilityState);
            manager.Undo();
            Assert.Equal(EntityVisibilityState.SHOW, animatable.entityVisibilityState);

            // The stack now holds rename and add: these undos remove the light and restore "Box".
            // The third finds an empty stack and does nothing.
            manager.Undo();
            manager.Undo();
            manager.Undo();
            Assert.Equal("Box", entity.name);
            Assert.Null(entity.GetComponent<LightComponent>());
        }
    }
}
