/*
 * Sets a CoilPro component's residual volume threshold and reverts it, supporting continuous
 * updates during an edit. The value arrays hold the working state: Do reads doValues[0], Undo
 * reads undoValues[0], and Update overwrites doValues[0], so Redo reapplies the last updated
 * threshold.
 */
using System;
using EntitiesUserFunctions.Interfaces;
using Entities.Components.LiveInput;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class ChangeCoilProResidualVolumeThresholdCommand : ICommandContinuousUpdate
    {
        private readonly CoilProComponent _coilProComponent;

        public string doPath {get;}
        
        public string undoPath {get;}
        
        public object[] doValues {get; private set;}

        public object[] undoValues {get; private set;}

        public ChangeCoilProResidualVolumeThresholdCommand(CoilProComponent coilProComponent, float newThreshold)
        {
            // A null component fails here instead of on the first Do.
            _coilProComponent = coilProComponent ?? throw new ArgumentNullException(nameof(coilProComponent));
            doValues = new object[] { newThreshold };
            // The old threshold is read once at construction, so Undo restores the value from
            // before the whole edit, not from before the last Update.
            undoValues = new object[] { coilProComponent.ResidualVolumeThreshold };
        }
        public bool Do()
        {
            _coilProComponent.ResidualVolumeThreshold = (float)doValues[0];
            return false;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _coilProComponent.ResidualVolumeThreshold = (float)undoValues[0];
            return false;
        }

        /// <summary>
        /// If updateNewValue is false, the call returns true and leaves both the component and
        /// doValues unchanged.
        /// </summary>
        public bool Update(object newValue, bool updateNewValue = true)
        {
            if (!updateNewValue) {
                return true;
            }

            // newValue must be a boxed float; a boxed int or double here throws
            // InvalidCastException.
            _coilProComponent.ResidualVolumeThreshold = (float)newValue;
            doValues[0] = newValue;
            return true;
        }
    }
}
