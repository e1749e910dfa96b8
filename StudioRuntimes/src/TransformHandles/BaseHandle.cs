using EntitiesUserFunctions;
using System;
using System.Collections.Generic;

namespace StudioRuntimes.TransformHandles
{
    /// <summary>
    /// An abstract base class for sequential transformation updates.
    /// This class provides undo support and should be used to establish undo support for various transformation frameworks.
    /// </summary>
    public abstract class BaseHandle<T> : IHandle<T>
    {
        /// <summary>
        /// Non-null only between InitiateContinuousUpdates and Commit or Cancel, while an edit
        /// session is active.
        /// </summary>
        protected ICommand Command;
        protected T OriginalValue;
        private readonly IStudioCommandStack _commandStack;

        private readonly EqualityComparer<T> _equalityComparer = EqualityComparer<T>.Default;

        /// <summary>
        /// Throws ArgumentNullException when commandStack is null.
        /// </summary>
        public BaseHandle(IStudioCommandStack commandStack)
        {
            _commandStack = commandStack ?? throw new ArgumentNullException(nameof(commandStack));
        }

        /// <summary>
        /// Restores the original value through the live command. Nothing is pushed to the stack, so
        /// the cancelled edit leaves no undo entry.
        /// </summary>
        public void Cancel()
        {
            UpdateValue(OriginalValue);
            Command = null;
        }

        public virtual void Commit()
        {
            if (Command == null)
                throw new InvalidOperationException("You must call InitiateContinuousUpdates before a value can be committed.");

            // An unchanged value pushes nothing, so a click without a drag adds no undo step.
            if (HasValueChanged())
                _commandStack.Do(Command);

            Command = null;
        }

        /// <summary>
        /// Snapshots the value before any edit. Undo and HasValueChanged compare against this
        /// snapshot.
        /// </summary>
        public void InitiateContinuousUpdates()
        {
            OriginalValue = GetCurrentValue();
            Command = CreateCommand(OriginalValue);
        }

        public void UpdateContinuous(T newValue)
        {
            // The first update starts a session implicitly, so callers may skip
            // InitiateContinuousUpdates.
            if (Command == null)
                InitiateContinuousUpdates();

            UpdateValue(newValue);
        }

        /// <summary>
        /// This method must be overridden to define how values should be retrieved.
        /// </summary>
        public abstract T GetCurrentValue();

        /// <summary>
        /// This method must be overridden to define how values should be updated.
        /// </summary>
        protected abstract void UpdateValue(T newValue);

        /// <summary>
        /// This method must be overridden the temporal command which will be applied while the transformation handle is active.
        /// </summary>
        protected abstract ICommand CreateCommand(T originalValue);

        /// <summary>
        /// Compares the snapshot with the live value using the default equality for T.
        /// </summary>
        public bool HasValueChanged() => !_equalityComparer.Equals(OriginalValue, GetCurrentValue());
    }
}
