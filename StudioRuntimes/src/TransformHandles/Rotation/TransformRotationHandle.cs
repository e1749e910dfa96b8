/*
 * Rotation handle that works in Euler angles: it reads the local rotation converted to Euler, and
 * converts each incoming Euler vector back before passing it to the continuous-update command.
 */
using Entities.Components;
using EntitiesUserFunctions.Interfaces;
using EntityMathematics.Extensions;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Rotation
{
    public class TransformRotationHandle<T> : TransformHandle<T> where T : ICommandContinuousUpdate
    {
        public TransformRotationHandle(IStudioCommandStack commandStack, TransformComponent transform, bool isLocal, bool addAKey)
            : base(commandStack, transform, isLocal, addAKey)
        {
        }

        public override Vector3 GetCurrentValue() => TargetTransformComponent.localRotation.ToEuler();

        protected override void UpdateValue(Vector3 newValue) => (Command as ICommandContinuousUpdate).Update(newValue.Euler());
    }
}
