/*
 * Event payloads for the command manager. One carries the property changes a command produced; the
 * other reports how the undo and redo stacks changed after a command moved between them.
 */
using Entities.Connection;
using System;
using System.Collections.Generic;

namespace EntitiesUserFunctions
{
    public class CommandEventArgs : EventArgs
    {
        /// <summary>
        /// Read-only view of a private list. The constructor copies the given changes into it, so
        /// later changes to the caller's collection do not show here.
        /// </summary>
        public IReadOnlyList<SerializedPropertyChange> Changes => _changes;
        private readonly List<SerializedPropertyChange> _changes = new List<SerializedPropertyChange>();
        private readonly ICommand _command;

        public CommandEventArgs(ICommand command, IEnumerable<SerializedPropertyChange> propertyChanges)
        {
            _command = command;
            // Only the change list is required. The command may be null, and ToString handles that
            // case.
            if (propertyChanges is null) throw new ArgumentNullException(nameof(propertyChanges));
            _changes.AddRange(propertyChanges);
        }

        public override string ToString() => _command == null ? "Command not specified." : $"{_command.GetType()}:{_command.doPath}";
    }

    public class StackUpdatedEventArgs : EventArgs
    {

        public ICommand CommandUpdated { get; }
        public bool IsUndoable { get; }
        public bool IsRedoable { get; }
        public bool UndoStackCleared { get; }
        public bool RedoStackCleared { get; }

        /// <summary>
        /// Every flag defaults to false, so callers pass only the ones that apply.
        /// </summary>
        public StackUpdatedEventArgs
        (
            ICommand commandUpdated,
            bool isUndoable = false,
            bool isRedoable = false,
            bool undoStackCleared = false,
            bool redoStackCleared = false
        ) : base()
        {
            this.CommandUpdated = commandUpdated;
            this.IsUndoable = isUndoable;
            this.IsRedoable = isRedoable;
            this.UndoStackCleared = undoStackCleared;
            this.RedoStackCleared = redoStackCleared;
        }
    }
}
