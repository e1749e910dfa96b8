using System.Collections.Generic;
using Entities.Connection;
using Entities.Persistence;
using EntitiesUserFunctions;

namespace Program.Tests.Commands
{
    /// <summary>
    /// A command manager that records every property change and stack update it raises.
    /// </summary>
    public abstract class CommandTestBase
    {
        protected readonly EntitiesCommandManager manager = new EntitiesCommandManager();
        protected readonly List<SerializedPropertyChange> changes = new List<SerializedPropertyChange>();
        protected readonly List<StackUpdatedEventArgs> stackUpdates = new List<StackUpdatedEventArgs>();

        protected CommandTestBase()
        {
            manager.onCommandApplied += (s, e) => changes.AddRange(e.Changes);
            manager.onUndoRedoStackUpdated += (s, e) => stackUpdates.Add(e);
        }

        /// <summary>Applies every recorded change to the other world and forgets them.</summary>
        protected void ApplyChangesTo(World other)
        {
            foreach (var change in changes)
                other.ApplyChange(change);
            changes.Clear();
        }
    }
}
