using EntitiesUserFunctions;

namespace StudioRuntimes
{
    /// <summary>
    /// The scene's undo and redo stack of commands.
    /// </summary>
    public interface IStudioCommandStack
    {
        bool CanUndo { get; }
        bool CanRedo { get; }

        void Do(ICommand command, bool canUndo = true);
        void Undo();
        void Redo();
    }
}
