/*
 * Edits a CoilPro component's residual volume threshold through the command stack. GetCurrentValue
 * reads the threshold from the component, CreateCommand captures the starting value in a
 * ChangeCoilProResidualVolumeThresholdCommand, and UpdateValue passes each later value to that
 * command, so the handle never sets the component itself.
 */
using Entities.Components.LiveInput;
using EntitiesUserFunctions.Commands.CoilPro;
using EntitiesUserFunctions;

namespace StudioRuntimes.TransformHandles.CoilPro
{
  public class CoilProResidualVolumeThresholdHandle : BaseHandle<float>, IFloatChangeHandle
  {
    private readonly CoilProComponent _component;

    private ChangeCoilProResidualVolumeThresholdCommand _coilProResidualVolumeThresholdCommand => Command as ChangeCoilProResidualVolumeThresholdCommand;

    public CoilProResidualVolumeThresholdHandle(IStudioCommandStack commandStack, CoilProComponent coilPro) : base(commandStack)
    {
      _component = coilPro;
    }

    public override float GetCurrentValue()
    {
      return _component.ResidualVolumeThreshold;
    }

    /// <summary>
    /// Expects Command to hold the command CreateCommand built; otherwise the cast property yields
    /// null.
    /// </summary>
    protected override void UpdateValue(float newValue)
    {
      _coilProResidualVolumeThresholdCommand.Update(newValue, true);
    }

    protected override ICommand CreateCommand(float originalValue)
    {
      return new ChangeCoilProResidualVolumeThresholdCommand(_component, originalValue);
    }
  }
}
