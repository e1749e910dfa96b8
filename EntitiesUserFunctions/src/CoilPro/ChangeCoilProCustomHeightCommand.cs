/*
 * Changes a CoilPro component's custom height as an undoable command that can also be updated
 * continuously while an edit is in progress. The constructor records the previous height and
 * builds one serialized path, with the new and old heights as single-element value arrays. Update
 * re-applies each incoming value, then copies back the height the component actually holds, so
 * Redo and doValues follow the stored height rather than the raw input.
 */
using EntitiesUserFunctions.Interfaces;
using Entities;
using Entities.Components.LiveInput;
using Entities.Connection;
using Serilog;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class ChangeCoilProCustomHeightCommand : ICommandContinuousUpdate
    {
        private readonly CoilProComponent _coilProLiveComponent;
        private readonly float _prevCustomHeight;
        private float _coilProHeight;

        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }

        public ChangeCoilProCustomHeightCommand(CoilProComponent coilProLiveComponent, float newHeight)
        {
            _coilProLiveComponent = coilProLiveComponent;
            _coilProHeight = newHeight;
            // Captured before any change, so Undo returns to the height present when the command
            // was made, not the height before the last Update.
            _prevCustomHeight = coilProLiveComponent.CustomHeight;

            doPath = SerializedPropertyChange.BuildPath(_coilProLiveComponent.TotalPath, "Coil_ChangeHeight");
            doValues = new object[] { newHeight };

            undoPath = doPath;
            undoValues = new object[] { _prevCustomHeight };
        }

        public bool Do()
        {
            _coilProLiveComponent.SetCustomHeight(_coilProHeight);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _coilProLiveComponent.SetCustomHeight(_prevCustomHeight);
            return true;
        }

        public bool Update(object newValue, bool updateNewValue = true)
        {
            // When updateNewValue is false, the call reports success but nothing is applied or
            // recorded.
            if (!updateNewValue) {
                return true;
            }
            // newValue must be a boxed float; any other boxed type makes this unboxing cast throw
            // InvalidCastException.
            _coilProLiveComponent.SetCustomHeight((float)newValue);
            // Reading CustomHeight back means that whatever SetCustomHeight actually stored is
            // what Redo reapplies and what doValues[0] reports.
            _coilProHeight = _coilProLiveComponent.CustomHeight;
            doValues[0] = _coilProLiveComponent.CustomHeight;
            return true;
        }
    }
}
