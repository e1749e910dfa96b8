using System;

namespace Entities.Abstractions.Events
{
    /// <summary>
    /// Carries an item and the list position it was added at or removed from.
    /// </summary>
    public class EventArgsObjectIndex<T> : EventArgs
    {
        public readonly T value;
        public readonly int index;

        public EventArgsObjectIndex(T value, int index)
        {
            this.value = value;
            this.index = index;
        }
    }
}
