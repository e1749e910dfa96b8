using System;

namespace Entities.Abstractions.Events
{
    /// <summary>
    /// Carries a value change: the value before and the value after.
    /// </summary>
    public class EventArgsMultiple<T> : EventArgs
    {
        public readonly T previousValue;
        public readonly T nextValue;

        public EventArgsMultiple(T previousValue, T nextValue)
        {
            this.previousValue = previousValue;
            this.nextValue = nextValue;
        }
    }
}
