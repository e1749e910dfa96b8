/*
 * Sets a retargeted skin component's scale-based position offset as an undoable command that can
 * be adjusted live. The starting value is kept for Undo. UpdatePosition writes the new offset to
 * doValues[0], the field and the component at once, so Do, Redo and the serialized change agree on
 * the last value. ScalePairedCustomCharacterCommand drives it this way through
 * UpdateScalePositionOffset.
 */
using System;
using System.Numerics;
using Entities.Components.Animation;
using Entities.Connection;
using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class ChangeRetargetedSkinScalePositionOffsetCommand : ICommand
    {
        private readonly RetargetedSkinConfigurationsComponent _component;
        private readonly Vector3 _existingPosition;
        private Vector3 _position;
        
        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }
        
        public ChangeRetargetedSkinScalePositionOffsetCommand(RetargetedSkinConfigurationsComponent component, Vector3 position)
        {
            _component = component ?? throw new ArgumentNullException(nameof(component));
            _position = position;
            // Vector3 is a value type, so this copy stays fixed while the component's offset
            // changes during the edit.
            _existingPosition = component.ScaleBasedPositionOffset;

            // The path name differs from the plain position offset command, so the two offsets
            // serialize separately.
            doPath = undoPath = SerializedPropertyChange.BuildPath(component.TotalPath, "set-scale-pos-offset");
            doValues = new object[]{ _position };
            undoValues = new object[]{ _existingPosition };
        }

        public void UpdatePosition(Vector3 position)
        {
            // doValues[0] is overwritten in place, so the array shared with callers always holds
            // the last offset.
            doValues[0] = position;
            _position = position;
            _component.SetScalePositionOffset(position);
        }

        public bool Do()
        {
            _component.SetScalePositionOffset(_position);
            return true;
        }
        
        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // Undo writes back the value read at construction through the same setter that Do
            // uses.
            _component.SetScalePositionOffset(_existingPosition);
            return true;
        }
    }
}
