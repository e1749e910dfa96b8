/*
 * Exposes one float field of a retargeting configuration, chosen by the type value, as an undoable
 * handle. GetCurrentValue reads that field from the component's live configurations. CreateCommand
 * gives the command a copy of the whole configuration. Each UpdateValue copies the current
 * configuration, replaces only the selected field and passes the copy to the command, so the other
 * fields keep their values. BaseHandle pushes the command only when the value read back differs
 * from the one captured at the start.
 */
using Entities.Components.Animation;
using System;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions;
using StudioRuntimes.TransformHandles;

namespace StudioRuntimes.TransformHandles.Retargeting
{
    public class RetargetingFloatConfigurationChangeHandle : BaseHandle<float>, IFloatChangeHandle
    {
        private readonly RetargetedSkinConfigurationsComponent _component;
        /// <summary>
        /// Selects which of the five configuration fields this handle reads and writes; any other
        /// value makes both GetCurrentValue and UpdateValue throw NotImplementedException.
        /// </summary>
        private readonly Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats _type;

        /// <summary>
        /// Null until BaseHandle creates the command, so UpdateValue needs
        /// InitiateContinuousUpdates to have run first; UpdateContinuous calls it on its own when
        /// needed.
        /// </summary>
        private ChangeRetargetedSkinConfigurationsCommand _skinConfigurationsCommand => Command as ChangeRetargetedSkinConfigurationsCommand;

        public RetargetingFloatConfigurationChangeHandle(IStudioCommandStack commandStack, RetargetedSkinConfigurationsComponent component, Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats type) : base(commandStack)
        {
            _component = component;
            _type = type;
        }

        public override float GetCurrentValue() => _type switch
        {
            Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.SHOULDER_HEIGHT => _component.configurations.ShoulderLevel,
            Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.SHOULDER_SHIFT => _component.configurations.ShoulderExtrusion,
            Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.NECK_SHIFT => _component.configurations.NeckExtrusion,
            Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.ARM_SPREAD => _component.configurations.ArmSpread,
            Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.ARM_PREROLL => _component.configurations.ArmPreRoll,
            _ => throw new NotImplementedException()
        };

        /// <summary>
        /// The originalValue argument goes unused: the command receives a copy of the full
        /// configuration, so restoring it brings back every field, not only the edited one.
        /// </summary>
        protected override ICommand CreateCommand(float originalValue) =>
            new ChangeRetargetedSkinConfigurationsCommand(_component, new RetargetedSkinConfigurationsComponent.RetargetingConfigurations(_component.configurations));

        protected override void UpdateValue(float newValue)
        {
            // Editing a copy leaves the component's configuration unchanged until the command
            // applies it; for example, with ARM_SPREAD selected and 0.4 passed, only ArmSpread
            // differs from the current values.
            var newConfiguration = new RetargetedSkinConfigurationsComponent.RetargetingConfigurations(_component.configurations);
            switch (_type)
            {
                case Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.SHOULDER_HEIGHT:
                    newConfiguration.ShoulderLevel = newValue;
                    break;
                case Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.SHOULDER_SHIFT:
                    newConfiguration.ShoulderExtrusion = newValue;
                    break;
                case Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.NECK_SHIFT:
                    newConfiguration.NeckExtrusion = newValue;
                    break;
                case Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.ARM_SPREAD:
                    newConfiguration.ArmSpread = newValue;
                    break;
                case Utilities.StudioRetargetingHelper.RetargetingConfigurationFloats.ARM_PREROLL:
                    newConfiguration.ArmPreRoll = newValue;
                    break;
                default:
                    throw new NotImplementedException();
            }
            _skinConfigurationsCommand.UpdateConfiguration(newConfiguration);
        }
    }
}
