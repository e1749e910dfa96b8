/*
 * Shows or hides a CoilPro component's residual volume as an undoable command. The new flag and
 * the flag present at construction are kept as single boxed values in doValues and undoValues; Do,
 * Redo and Undo unbox them and assign them to the component.
 */
using System;
using Entities.Components.LiveInput;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class ChangeCoilProResidualVolumeVisibleCommand : ICommand
    {
        private readonly CoilProComponent _coilProComponent;

        public string doPath {get;}
        
        public string undoPath {get;}
        
        public object[] doValues {get; private set;}

        public object[] undoValues {get; private set;}

        public ChangeCoilProResidualVolumeVisibleCommand(CoilProComponent coilProComponent, bool newRecordState)
        {
            _coilProComponent = coilProComponent ?? throw new ArgumentNullException(nameof(coilProComponent));
            doValues = new object[] { newRecordState };
            // Read once here, so every Undo restores this starting flag, however many times Do or
            // Redo ran.
            undoValues = new object[] { coilProComponent.IsResidualVolumeVisible };
        }
        public bool Do()
        {
            // The cast unboxes the bool that the constructor stored.
            _coilProComponent.IsResidualVolumeVisible = (bool)doValues[0];
            return false;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _coilProComponent.IsResidualVolumeVisible = (bool)undoValues[0];
            return false;
        }
    }
}
