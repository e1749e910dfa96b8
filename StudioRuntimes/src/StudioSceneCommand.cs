/*
 * Wraps a scene command with its undo and redo flags and the action to run, and stamps it with the
 * local creation time. Identity comes from the wrapped command, because equality and the hash code
 * both defer to it. Commands that aren't equal are ordered by timestamp, so sorting a set of
 * wrappers puts them in creation order.
 */
using System;
using EntitiesUserFunctions;

namespace StudioRuntimes
{
    public class StudioSceneCommand : IComparable<StudioSceneCommand>, IEquatable<StudioSceneCommand>
    {
        private readonly ICommand _command;
        
        public string CommandName { get; }
        public DateTime Timestamp { get; }
        public bool IsUndoable { get; private set; }
        public bool IsRedoable { get; private set; }
        public Action Action { get; private set; }

        public StudioSceneCommand(ICommand command, bool isUndoable, bool isRedoable, Action action)
        {
            _command = command ?? throw new ArgumentNullException(nameof(command));
            CommandName = _command.GetType().Name;
            Timestamp = DateTime.Now;
            // The rule that at least one flag is set, and the null check on the action, apply only
            // here; UpdateValues stores whatever values it is given.
            if (!isUndoable && !isRedoable)
                throw new InvalidOperationException($"{this} needs to be either undoable or redoable");
            IsUndoable = isUndoable;
            IsRedoable = isRedoable;
            Action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public void UpdateValues(bool isUndoable, bool isRedoable, Action stackAction)
        {
            IsUndoable = isUndoable;
            IsRedoable = isRedoable;
            Action = stackAction;
        }
        
        public override string ToString() => $"{CommandName} @ {Timestamp}";
        public override int GetHashCode() => _command.GetHashCode();

        public override bool Equals(object obj)
        {
            if (obj is StudioSceneCommand studioSceneCommand)
                return Equals(studioSceneCommand);
            if (obj is ICommand command)
                return Equals(command);
            return false;
        }
        public bool Equals(StudioSceneCommand other) => _command.Equals(other._command);
        /// <summary>
        /// Lets a wrapper be compared directly with a raw command; Equals(object) takes this path
        /// when it is handed an ICommand.
        /// </summary>
        public bool Equals(ICommand command) => _command?.Equals(command) ?? false;
        /// <summary>
        /// Equal wrapped commands give 0. Otherwise the one with the later timestamp is greater,
        /// and two different commands with the same timestamp give -1.
        /// </summary>
        public int CompareTo(StudioSceneCommand other) => Equals(other) ? 0 : Timestamp > other.Timestamp ? 1 : -1;

        public static bool operator <(StudioSceneCommand a, StudioSceneCommand b) => a.CompareTo(b) < 0;
        public static bool operator >(StudioSceneCommand a, StudioSceneCommand b) => a.CompareTo(b) > 0;
        public static bool operator >=(StudioSceneCommand a, StudioSceneCommand b) => a.CompareTo(b) >= 0;
        public static bool operator <=(StudioSceneCommand a, StudioSceneCommand b) => a.CompareTo(b) <= 0;
        /// <summary>
        /// Two nulls are equal and a single null is not. Otherwise equality goes through CompareTo,
        /// which is 0 only when the wrapped commands are equal.
        /// </summary>
        public static bool operator ==(StudioSceneCommand a, StudioSceneCommand b) => a is null ? b is null : b is not null && a.CompareTo(b) == 0;
        public static bool operator !=(StudioSceneCommand a, StudioSceneCommand b) => !(a == b);
    }
}
