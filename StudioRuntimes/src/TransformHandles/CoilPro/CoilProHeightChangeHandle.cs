/*
 * Edits a CoilPro component's custom height through the studio command stack: CreateCommand wraps
 * the component and the starting height in a ChangeCoilProCustomHeightCommand, and UpdateValue
 * feeds each later height to that command instead of writing the component directly.
 */
using Entities.Components.LiveInput;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CoilPro;

namespace StudioRuntimes.TransformHandles.CoilPro
{
  public class CoilProHeightChangeHandle : BaseHandle<float>, IFloatChangeHandle
  {
    private readonly CoilProComponent _component;
    
    /// <summary>
    /// Cast with as, so it is null when the base Command is not this command type.
    /// </summary>
    private ChangeCoilProCustomHeightCommand _coilProHeightCommand => Command as ChangeCoilProCustomHeightCommand;

    public CoilProHeightChangeHandle(IStudioCommandStack commandStack, CoilProComponent coilPro) : base(commandStack)
    {
      _component = coilPro;
    }

    public override float GetCurrentValue()
    {
      return _component.CustomHeight;
    }

    protected override void UpdateValue(float newValue)
    {
      _coilProHeightCommand.Update(newValue, true);
    }

    protected override ICommand CreateCommand(float originalValue)
    {
      return new ChangeCoilProCustomHeightCommand(_component, originalValue);
    }
  }
}
