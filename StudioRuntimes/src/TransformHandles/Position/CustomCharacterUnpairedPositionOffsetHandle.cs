/*
 * Edits the offset stored on an UnpairedRetargetedSkinOffsetComponent through a
 * SetUnpairedPositionOffsetCommand and mirrors it onto a transform. GetCurrentValue reads the
 * offset component, CreateCommand records the starting offset, and UpdateValue sends each new
 * offset to the command and also places the target transform at that same value in world space.
 * The constructor rejects a null transform or offset component.
 */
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
  /// Handle for changing the position offset on a <see cref="UnpairedRetargetedSkinOffsetComponent"/>
  /// </summary>
  public class CustomCharacterUnpairedPositionOffsetHandle : BaseHandle<Vector3>, ITransformHandle
  {
    private readonly UnpairedRetargetedSkinOffsetComponent _unpairedRetargetedSkinOffsetComponent;

    /// <summary>
    /// Returns the transform we're setting the offset on the value of
    /// </summary>
    public TransformComponent TargetTransformComponent { get; }

    /// <summary>
    /// Returns the command cast to SetUnpairedPositionOffsetCommand
    /// </summary>
    private SetUnpairedPositionOffsetCommand _setUnpairedPositionOffsetCommand => Command as SetUnpairedPositionOffsetCommand;

    /// <summary>
    /// ctor
    /// </summary>
    public CustomCharacterUnpairedPositionOffsetHandle(IStudioCommandStack commandStack, TransformComponent transform, UnpairedRetargetedSkinOffsetComponent unpairedRetargetedSkinOffsetComponent) : base(commandStack)
    {
      TargetTransformComponent = transform ?? throw new ArgumentNullException(nameof(transform));
      _unpairedRetargetedSkinOffsetComponent = unpairedRetargetedSkinOffsetComponent ?? 
        throw new ArgumentNullException(nameof(unpairedRetargetedSkinOffsetComponent));
    }
    
    public override Vector3 GetCurrentValue()
    {
      return _unpairedRetargetedSkinOffsetComponent.Offset;
    }

    /// <summary>
    /// The offset is used unchanged as a world position, so an offset of (0, 1, 0) puts the
    /// transform at world (0, 1, 0); the paired handle above instead subtracts the actor position
    /// and adds a scale-based offset.
    /// </summary>
    protected override void UpdateValue(Vector3 newValue)
    {
      _setUnpairedPositionOffsetCommand.UpdateOffset(newValue);
      TargetTransformComponent.SetWorldPosition(newValue);
    }
    
    protected override ICommand CreateCommand(Vector3 originalValue)
    {
      return new SetUnpairedPositionOffsetCommand(_unpairedRetargetedSkinOffsetComponent, originalValue);
    }
  }
}
