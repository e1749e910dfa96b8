/*
 * Sets whether a coil pro component uses a custom height, capturing the current flag at
 * construction for Undo. Do and Redo apply the new flag, Undo applies the captured one, and both
 * directions share one path and report success.
 */
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using System.Numerics;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.LiveInput;
using System.Security.Cryptography;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class SetCoilUseCustomHeightCommand : ICommand
    {
        private readonly CoilProComponent _coilProComponent;
        private readonly bool _prevState;
        private readonly bool _newState;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        public SetCoilUseCustomHeightCommand(CoilProComponent coilProComponent, bool newState)
        {
            // No null check: a null component throws on the next line when UseCustomHeight is
            // read.
            _coilProComponent = coilProComponent;
            _prevState = coilProComponent.UseCustomHeight;
            _newState = newState;
            
            doPath = SerializedPropertyChange.BuildPath(_coilProComponent.TotalPath, "Coil_SetUseCustomHeight");
            // Do and undo values hold the same flags as _newState and _prevState, in boxed form.
            doValues = new object[]{ _newState };
            undoPath = doPath;
            undoValues = new object[]{ _prevState };
        }

        public bool Do()
        {
            _coilProComponent.SetUseCustomHeight(_newState);
            return true;
        }

        public bool Undo()
        {
            _coilProComponent.SetUseCustomHeight(_prevState);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }
    }
}
