/*
 * Edits the snap spacing of a clip's main target locomotion through a SetSnapSpacingCommand. The
 * constructor looks up the main target NewtonComponent once, so GetCurrentValue reads the spacing
 * from that component while CreateCommand builds the command from the clip itself, and UpdateValue
 * moves the command to each new spacing.
 */
using System;
using Entities.Animation;
using Entities.Components;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;

namespace StudioRuntimes.TransformHandles.Locomotion
{
  public class SnapSpacingStepHeightChangeHandle : BaseHandle<float>, IFloatChangeHandle
  {
    private readonly IActorClip _clip;
    private readonly NewtonComponent _newtonComponent;
    
    private SetSnapSpacingCommand _setSnapSpacingCommand => Command as SetSnapSpacingCommand;

    public SnapSpacingStepHeightChangeHandle(IStudioCommandStack commandStack, IActorClip clip) : base(commandStack)
    {
      _clip = clip ?? throw new ArgumentNullException(nameof(clip));
      // Throws at construction, not on the first read, when the clip has no main target
      // NewtonComponent.
      _newtonComponent =
        clip.GetMainTargetNewton() ?? throw new NullReferenceException($"No main target {typeof(NewtonComponent)} available on clip {clip.Name}");
    }

    public override float GetCurrentValue()
    {
      return _newtonComponent.locomotionComponent.SnapSpacing;
    }

    protected override void UpdateValue(float newValue)
    {
      _setSnapSpacingCommand.Move(newValue);
    }

    protected override ICommand CreateCommand(float originalValue)
    {
      return new SetSnapSpacingCommand(_clip, originalValue);
    }
  }
}
