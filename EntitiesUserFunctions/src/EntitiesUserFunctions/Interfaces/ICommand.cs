/*
 * Composite commands that run several child commands as one undoable step. Children run through
 * the protected Do are recorded for Redo and Undo. Each child that reports a change adds its path
 * and values as a pair to the bundle's values. The bundle reports the multiple-properties marker
 * as its path, so the command manager unpacks those pairs. The continuous variant re-runs, undoes
 * or updates its existing children, and the list variant runs a fixed list in order.
 */
using System;
using System.Collections.Generic;

namespace EntitiesUserFunctions.Interfaces
{
    public abstract class BundleCommands : ICommand
    {
        protected readonly List<ICommand> Commands = new List<ICommand>();
        protected readonly List<object> doValues = new List<object>();
        protected readonly List<object> undoValues = new List<object>();
        /// <summary>
        /// The marker path tells the manager to read the values as path and value-array pairs.
        /// </summary>
        string ICommand.doPath => "MultiplePropertiesPrefix";

        string ICommand.undoPath => "MultiplePropertiesPrefix";

        object[] ICommand.doValues => doValues.ToArray();

        object[] ICommand.undoValues => undoValues.ToArray();

        protected abstract void Do();
        bool ICommand.Do()
        {
            Do();
            // The bundle reports a change only when at least one child did.
            return doValues.Count > 0;
        }
        bool ICommand.Redo()
        {
            // Redo rebuilds the do values from scratch, running the children in their original
            // order.
            doValues.Clear();
            foreach (ICommand command in Commands)
            {
                if (command.Redo())
                {
                    doValues.Add(command.doPath);
                    doValues.Add(command.doValues);
                }
            }
            return doValues.Count > 0;
        }

        bool ICommand.Undo()
        {
            undoValues.Clear();
            // Undo values are cleared first, so each call reports only the changes from that undo.
            Undo();
            return undoValues.Count > 0;
        }

        protected ICommand Do(ICommand command, bool addCommand = true)
        {
            if (command.Do())
            {
                doValues.Add(command.doPath);
                doValues.Add(command.doValues);
            }
            // Passing false runs the child without recording it again, as DoCommands does for
            // children already in the list.
            if(addCommand)
            {
                Commands.Add(command);
            }
            return command;
        }

        protected void Undo(ICommand command)
        {
            if (command.Undo())
            {
                undoValues.Add(command.undoPath);
                undoValues.Add(command.undoValues);
            }
        }

        protected virtual void Undo()
        {
            // Children are undone in reverse order, so the last one done is undone first.
            for (int i = Commands.Count - 1; i >= 0; i--)
            {
                ICommand command = Commands[i];
                Undo(command);
            }
        }
    }
    public abstract class BundleContinuousCommand : BundleCommands, ICommandContinuousUpdate
    {
        public abstract bool Update(object newValue, bool updateNewValue = true);
        protected abstract void InitCommands();
        public void DoCommands()
        {
            foreach (ICommand command in Commands)
                Do(command, false);
        }
        public void UndoCommands()
        {
            foreach (ICommand command in Commands)
                Undo(command);
        }
        public bool UpdateCommands(object[] newValues, bool updateNewValue = true)
        {
            if (Commands == null || Commands.Count == 0) return false;
            // New values match children by position, one per child; a count mismatch changes
            // nothing. Children without continuous-update support are skipped but still take a
            // slot. Once the counts match, this returns true even if no child updated.
            if (newValues.Length != Commands.Count) return false;
            for (int i = 0, n = Commands.Count; i < n; i++)
            {
                ICommandContinuousUpdate c = Commands[i] as ICommandContinuousUpdate;
                if (c != null)
                {
                    c.Update(newValues[i], updateNewValue);
                }
            }
            return true;
        }
    }

    public class BundledListCommand : BundleCommands
    {
        private readonly List<ICommand> _commands;

        public BundledListCommand(List<ICommand> commands)
        {
            // The list is kept as given; Do runs each entry in order and records it as a child.
            _commands = commands;
        }

        protected override void Do()
        {
            foreach (var command in _commands)
            {
                this.Do(command);
            }
        }
    }
}
