/*
 * Wraps three caller-supplied delegates as a command: Do, Undo and Redo each run their own
 * delegate, and none of them reports a curve change.
 */
using System;

namespace EntitiesUserFunctions.Commands {
    public class GenericActionCommand : ICommand {

        private readonly Action doAction;
        private readonly Action undoAction;
        private readonly Action redoAction;

        /// <summary>
        /// This command has no serialized form: reading any path or value member throws
        /// NotSupportedException.
        /// </summary>
        public string doPath => throw new NotSupportedException();
        public string undoPath => throw new NotSupportedException();
        public object[] doValues => throw new NotSupportedException();
        public object[] undoValues => throw new NotSupportedException();

        /// <summary>
        /// Every delegate is required; a null one fails construction.
        /// </summary>
        public GenericActionCommand(Action doAction, Action undoAction, Action redoAction) {
            this.doAction = doAction ?? throw new ArgumentNullException(nameof(doAction)); 
            this.undoAction = undoAction ?? throw new ArgumentNullException(nameof(undoAction)); 
            this.redoAction = redoAction ?? throw new ArgumentNullException(nameof(redoAction)); 
        }

        /// <summary>
        /// Returns false whatever the delegate did.
        /// </summary>
        public bool Do() {
            doAction.Invoke();
            return false;
        }

        public bool Redo() {
            redoAction.Invoke();
            return false;
        }

        public bool Undo() {
            undoAction.Invoke();
            return false;
        }
    }
}
