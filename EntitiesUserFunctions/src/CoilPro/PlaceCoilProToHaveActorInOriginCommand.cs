/*
 * Moves the coil so the given actor's hip root should land at the origin, keeping the coil's
 * current world height. The base constructor first builds a move to zero, then the target is
 * recomputed here and applied through UpdatePosition.
 */
using System;
using System.Numerics;
using Entities.Components;
using Entities.Components.LiveInput;
using EntityTypes.Animation;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class PlaceCoilProToHaveActorInOriginCommand : MoveCoilProCommand
    {
        private readonly NewtonComponent _newton;

        public PlaceCoilProToHaveActorInOriginCommand(CoilProComponent component, NewtonComponent newton) :
            base(component, Vector3.Zero)
        {
            _newton = newton ?? throw new ArgumentNullException(nameof(newton),
                "PlaceCoilProToHaveActorInOriginCommand doesn't get a reference to the actor component");
            var coilProPosition = component.entity.transform;
            var actorPosition = _newton.humanoidComponent.GetBoneEntity(HumanBodyBone.HIPS).root.transform;
            // Example: coil at (4,1,2) and actor root at (1,0,3) give (3,1,-1), whose Y is then
            // replaced by the coil's world Y.
            var newPosition = Vector3.Subtract(coilProPosition.position, actorPosition.position);
            newPosition.Y = component.GetWorldPosition().Y;
            UpdatePosition(newPosition);
        }
    }
}
