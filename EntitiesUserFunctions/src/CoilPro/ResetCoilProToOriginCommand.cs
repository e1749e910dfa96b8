/*
 * Moves the coil to the origin in local coordinates without adding a key, carrying attached actors
 * with their offsets.
 */
using System.Numerics;
using Entities.Components.LiveInput;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class ResetCoilProToOriginCommand : MoveCoilProCommand
    {
        public ResetCoilProToOriginCommand(CoilProComponent component) : base(component, Vector3.Zero)
        { }
    }
}
