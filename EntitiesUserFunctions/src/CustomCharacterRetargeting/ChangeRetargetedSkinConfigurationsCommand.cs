/*
 * Replaces a retargeted skin component's retargeting configurations as an undoable command that
 * can also be refreshed during an edit. The constructor builds a separate
 * RetargetingConfigurations from the current ones for Undo. It records the new and old objects as
 * single values under one shared path. UpdateConfiguration swaps in another configuration, applies
 * it at once and updates doValues, so Redo reapplies the latest one.
 */
using System;
using Entities.Components.Animation;
using Entities.Connection;
using EntitiesUserFunctions.Interfaces;
using static Entities.Components.Animation.RetargetedSkinConfigurationsComponent;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class ChangeRetargetedSkinConfigurationsCommand : ICommand
    {
        private readonly RetargetingConfigurations _oldConfigurations;
        private readonly RetargetedSkinConfigurationsComponent _component;
        private RetargetingConfigurations _newConfiguration;

        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }
        
        public ChangeRetargetedSkinConfigurationsCommand(RetargetedSkinConfigurationsComponent component, RetargetingConfigurations newConfiguration)
        {
            // Both arguments are checked, so a null component or configuration fails at
            // construction rather than inside Do.
            _component = component ?? throw new ArgumentNullException(nameof(component));
            _newConfiguration = newConfiguration ?? throw new ArgumentNullException(nameof(newConfiguration));
            // A new instance is built from component.configurations rather than keeping that
            // object, so the snapshot Undo applies is a different object from the one the
            // component holds.
            _oldConfigurations = new RetargetingConfigurations(component.configurations);

            // Do and undo share one path; only the value arrays tell the two directions apart.
            doPath = undoPath = SerializedPropertyChange.BuildPath(component.TotalPath, "set-config");
            doValues = new object[]{ newConfiguration };
            undoValues = new object[]{ _oldConfigurations };
        }

        public bool Do()
        {
            _component.SetConfigurationsFrom(_newConfiguration);
            return true;
        }
        
        public void UpdateConfiguration(RetargetingConfigurations configuration)
        {
            _newConfiguration = configuration;
            // The field is set before Do runs, so Do applies the new configuration; its return
            // value is ignored.
            Do();
            // doValues[0] is replaced in place, so the serialized change matches what was just
            // applied.
            doValues[0] = _newConfiguration;
        }
        
        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // Undo applies the snapshot from construction, not the configuration in place before
            // the last UpdateConfiguration.
            _component.SetConfigurationsFrom(_oldConfigurations);
            return true;
        }
    }
}
