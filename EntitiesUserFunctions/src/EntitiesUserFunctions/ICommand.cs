/*
 * Contract for commands that can be done, undone and redone, each returning a bool, with a path
 * and value array describing each direction.
 */
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using System.Numerics;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.Animation;

namespace EntitiesUserFunctions
{
    public interface ICommand
    {
        bool Do();

        bool Undo();

        bool Redo();

        string doPath { get; }
        string undoPath { get; }
        object[] doValues { get; }
        object[] undoValues { get; }
    }
}
