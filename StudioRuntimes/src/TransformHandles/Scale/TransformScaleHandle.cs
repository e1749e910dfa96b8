/*
 * Scale handle that reads the local scale and clamps each incoming vector, component by component,
 * between the factory's minimum and maximum before the base class passes it to the command.
 */
using Entities.Components;
using EntitiesUserFunctions.Interfaces;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Scale
{
    public class TransformScaleHandle<T> : TransformHandle<T> where T : ICommandContinuousUpdate
    {
        public TransformScaleHandle(IStudioCommandStack commandStack, TransformComponent transform, bool isLocal, bool addAKey)
            : base(commandStack, transform, isLocal, addAKey)
        {
        }

        public override Vector3 GetCurrentValue() => TargetTransformComponent.localScale;

        protected override void UpdateValue(Vector3 newValue) => base.UpdateValue(Vector3.Clamp(newValue, TransformHandleFactory.MIN_TRANSFORM_SCALE, TransformHandleFactory.MAX_TRANSFORM_SCALE));
    }
}
