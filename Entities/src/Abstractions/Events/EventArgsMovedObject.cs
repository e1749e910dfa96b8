using System;

namespace Entities.Abstractions.Events
{
    /// <summary>
    /// Carries an item moved within a list, with its position before and after the move.
    /// </summary>
    public class EventArgsMovedObject<T> : EventArgs
    {
        public readonly T value;
        public readonly int previousIndex;
        public readonly int nextIndex;

        public EventArgsMovedObject(T value, int previousIndex, int nextIndex)
        {
            this.value = value;
            this.previousIndex = previousIndex;
            this.nextIndex = nextIndex;
        }
    }
}
