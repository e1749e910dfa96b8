using System;
using System.Numerics;
using Entities;
using Entities.Components;
using Entities.Components.Animation;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;

namespace StudioRuntimes.TransformHandles.Position
{
  /// <summary>
  /// Handle to change the position offset that the skin is retargeted to
  /// </summary>
  public class CustomCharacterPositionOffsetHandle : BaseHandle<Vector3>, ITransformHandle
  {
    private readonly RetargetedSkinConfigurationsComponent _retargetedSkinConfigurationsComponent;

    /// <summary>
    /// The transform we're offset relative to
    /// </summary>
    private readonly Entity _actor;

    /// <summary>
    /// Returns the transform we're setting the offset on the value of
    /// </summary>
    public TransformComponent TargetTransformComponent { get; }

    /// <summary>
    /// Returns the command cast to ChangeRetargetedSkinPositionOffsetCommand
    /// </summary>
    private ChangeRetargetedSkinPositionOffsetCommand _positionOffsetCommand => Command as ChangeRetargetedSkinPositionOffsetCommand;

    /// <summary>
    /// ctor
    /// </summary>
    public CustomCharacterPositionOffsetHandle(IStudioCommandStack commandStack, TransformComponent transform, Entity actor, RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent) : base(commandStack)
    {
      TargetTransformComponent = transform ?? throw new ArgumentNullException(nameof(transform));
      _actor = actor ?? throw new ArgumentNullException(nameof(actor));
      _retargetedSkinConfigurationsComponent = retargetedSkinConfigurationsComponent ?? 
        throw new ArgumentNullException(nameof(retargetedSkinConfigurationsComponent));
    }
    
    /// <summary>
    /// The handle works in world space: stored offset plus actor position. With offset (0,1,0) and
    /// actor at (2,0,0) the value is (2,1,0).
    /// </summary>
    public override Vector3 GetCurrentValue()
    {
      return _retargetedSkinConfigurationsComponent.PositionOffset + _actor.transform.position;
    }

    /// <summary>
    /// Converts back to actor-relative space before storing, so moving the actor later keeps the
    /// offset. The visible transform additionally gets the scale-based offset, which is not part of
    /// the stored value.
    /// </summary>
    protected override void UpdateValue(Vector3 newValue)
    {
      _positionOffsetCommand.UpdatePosition(newValue - _actor.transform.position);
      TargetTransformComponent.SetWorldPosition(newValue + _retargetedSkinConfigurationsComponent.ScaleBasedPositionOffset);
    }
    
    /// <summary>
    /// originalValue here is the world-space value from GetCurrentValue, not the raw offset.
    /// </summary>
    protected override ICommand CreateCommand(Vector3 originalValue)
    {
      return new ChangeRetargetedSkinPositionOffsetCommand(_retargetedSkinConfigurationsComponent, originalValue - _actor.transform.position);
    }
  }
}
