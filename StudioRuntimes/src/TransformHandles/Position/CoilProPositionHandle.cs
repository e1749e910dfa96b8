/*
 * Moves a CoilPro through a MoveCoilProCommand while reading its current position from the given
 * transform's local position. The transform and the CoilPro component are passed in separately:
 * values are read from the first, and commands act on the second. AvailableAxes tells callers
 * which axes the handle may be dragged along.
 */
using Entities.Components;
using Entities.Components.LiveInput;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CoilPro;
using EntitiesUserFunctions.Interfaces;
using EntityTypes.Enums;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Position
{
  public class CoilProPositionHandle : BaseHandle<Vector3>, ITransformHandle
  {
    private readonly CoilProComponent _coilProComponent;

    public TransformComponent TargetTransformComponent { get; }

    private MoveCoilProCommand _moveCoilProCommand => Command as MoveCoilProCommand;

    public CoilProPositionHandle(IStudioCommandStack commandStack, TransformComponent transform, CoilProComponent coilPro) : base(commandStack)
    {
      TargetTransformComponent = transform;
      _coilProComponent = coilPro;
    }

    public override Vector3 GetCurrentValue()
    {
      return TargetTransformComponent.localPosition;
    }

    protected override ICommand CreateCommand(Vector3 originalValue)
    {
      return new MoveCoilProCommand(_coilProComponent, originalValue);
    }

    protected override void UpdateValue(Vector3 newValue)
    {
      ((BundleContinuousCommand)_moveCoilProCommand).Update(newValue, true);
    }

    public TransformAxis AvailableAxes
    {
      get
      {
        // Y is offered only when UseCustomHeight is set; otherwise the handle allows just the X
        // and Z axes.
        return _coilProComponent.UseCustomHeight ? (TransformAxis.X | TransformAxis.Z | TransformAxis.Y) : (TransformAxis.X | TransformAxis.Z);
      }
    }
  }
}
