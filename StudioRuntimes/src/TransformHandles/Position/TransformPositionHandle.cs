/*
 * Specializes the generic transform handle for position: the base TransformHandle receives the
 * command stack, transform, local flag and key flag, and this class supplies only the current
 * value.
 */
using EntitiesUserFunctions.Interfaces;
using Entities.Components;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Position
{
  /// <summary>
  /// Handle to manage setting the <see cref="TransformComponent.localPosition"/>
  /// </summary>
  public class TransformPositionHandle<T> : TransformHandle<T> where T : ICommandContinuousUpdate
  {
    /// <summary>
    /// ctor
    /// </summary>
    public TransformPositionHandle(IStudioCommandStack commandStack, TransformComponent transform, bool isLocal, 
      bool addAKey) : base(commandStack, transform, isLocal, addAKey)
    {
    }

    public override Vector3 GetCurrentValue()
    {
      return TargetTransformComponent.localPosition;
    }
  }
}
