/*
 * Runs commands and keeps them on undo and redo stacks. It raises one event with property changes
 * whenever a command reports a change, and another whenever the stacks move. Do runs a command,
 * pushes it onto the undo stack and clears redo. Undo and Redo move the top command between the
 * two stacks. A path equal to the multiple-properties marker is unpacked into one change per
 * contained path.
 */
using Entities;
using Entities.Connection;
using System;
using System.Collections.Generic;

namespace EntitiesUserFunctions
{
    public class EntitiesCommandManager
    {
        public event EventHandler<CommandEventArgs> onCommandApplied;
        public event EventHandler<StackUpdatedEventArgs> onUndoRedoStackUpdated;


        /// <summary>
        /// With AllowUndoInitialCommand false, the bottom command is kept: one command on the stack
        /// gives false, two give true.
        /// </summary>
        public bool CanUndo => undoStack.Count > (AllowUndoInitialCommand ? 0 : 1);
        public bool CanRedo => redoStack.Count > 0;

        public readonly Stack<ICommand> undoStack = new Stack<ICommand>();
        public readonly Stack<ICommand> redoStack = new Stack<ICommand>();

        public bool AllowUndoInitialCommand { get; }

        public EntitiesCommandManager(bool allowUndoInitialCommand = true)
        {
            AllowUndoInitialCommand = allowUndoInitialCommand;
        }

        public void Do(ICommand command, bool canUndoCommand = true)
        {
            // The change event is raised only when the command reports a change, but the command
            // is pushed regardless of what Do returned.
            if (command.Do())
            {
                RaiseSerializedPropertyChange(command.doPath, command.doValues, command);
            }
            // Commands run with canUndoCommand false are not stacked; the redo stack is kept and
            // no stack event is raised.
            if (canUndoCommand)
            {
                undoStack.Push(command);
                var clearedRedo = ClearRedoStackIfNotEmpty();
                onUndoRedoStackUpdated?.Invoke(this, new StackUpdatedEventArgs(command, true, false, false, clearedRedo));
            }
        }

        private bool ClearRedoStackIfNotEmpty()
        {
            if(redoStack.Count == 0) return false;
            redoStack.Clear();
            return true;
        }

        public void Undo()
        {
            // Buffer check.
            // -----------------------
            if (!CanUndo) return;
            // The command is peeked before Undo and popped after it, so if Undo throws the command
            // stays on the undo stack and neither stack changes.
            ICommand command = undoStack.Peek();

            if (command.Undo())
            {
                RaiseSerializedPropertyChange(command.undoPath, command.undoValues, command);
            }
            redoStack.Push(command);
            undoStack.Pop();
            onUndoRedoStackUpdated?.Invoke(this, new StackUpdatedEventArgs(command, false, true, false, false));
        }
        public void Redo()
        {
            // Buffer check.
            // -----------------------
            if (!CanRedo) return;
            ICommand command = redoStack.Peek();

            if (command.Redo())
            {
                RaiseSerializedPropertyChange(command.doPath, command.doValues, command);
            }
            // Same order as Undo: the command leaves the redo stack only after Redo returns.
            undoStack.Push(command);
            redoStack.Pop();
            onUndoRedoStackUpdated?.Invoke(this, new StackUpdatedEventArgs(command, true, false, false, false));
        }

        public virtual void RaiseSerializedPropertyChange(string path, object[] values, ICommand command)
        {
            List<SerializedPropertyChange> serializedPropertyChanges = new List<SerializedPropertyChange>();
            // Under the marker path, values alternate a path and its value array. For example,
            // ["a", [1], "b", [2]] yields a change for a with [1] and one for b with [2]. A
            // trailing odd item is dropped by the halved count, and nested marker paths are
            // unpacked recursively.
            if (path.Equals("MultiplePropertiesPrefix"))
            {
                for (int i = 0; i < values.Length / 2; i++)
                {
                    string newPath = values[i * 2] as string;
                    object[] newValues = values[i * 2 + 1] as object[];
                    PopulateSerializedPropertyChanges(serializedPropertyChanges, newPath, newValues);
                }
            }
            else
            {
                // Every change is created with an empty guid.
                serializedPropertyChanges.Add(new SerializedPropertyChange(path, values, Guid.Empty));
            }
            onCommandApplied?.Invoke(this, new CommandEventArgs(command, serializedPropertyChanges));
        }

        private void PopulateSerializedPropertyChanges(List<SerializedPropertyChange> changes, string path, object[] values)
        {
            // Same pairing rule as RaiseSerializedPropertyChange; the recursion lets a bundle
            // contain other bundles.
            if (path.Equals("MultiplePropertiesPrefix"))
            {
                for (int i = 0; i < values.Length / 2; i++)
                {
                    string newPath = values[i * 2] as string;
                    object[] newValues = values[i * 2 + 1] as object[];
                    PopulateSerializedPropertyChanges(changes, newPath, newValues);
                }
            }
            else
            {
                changes.Add(new SerializedPropertyChange(path, values, Guid.Empty));
            }
        }
    }
}
