using System;
using System.Collections.Generic;

namespace Entities.Abstractions.Generics
{
    /// <summary>
    /// A dictionary that raises an event for every entry added or removed through its own members.
    /// </summary>
    public class EventDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public event EventHandler<KeyValuePair<TKey, TValue>> onItemAdded;
        public event EventHandler<KeyValuePair<TKey, TValue>> onItemRemoved;

        /// <summary>
        /// Adds through base first, so a duplicate key throws before any event is raised.
        /// </summary>
        public new void Add(TKey key, TValue value)
        {
            base.Add(key, value);
            onItemAdded?.Invoke(this, new KeyValuePair<TKey, TValue>(key, value));
        }

        /// <summary>
        /// The event is raised only when an entry was removed, and it carries the removed value.
        /// </summary>
        public new bool Remove(TKey key)
        {
            if (!base.Remove(key, out TValue value))
                return false;
            onItemRemoved?.Invoke(this, new KeyValuePair<TKey, TValue>(key, value));
            return true;
        }

        public new void Clear()
        {
            // Keys are copied first because removing while enumerating Keys would throw; each
            // entry raises its own event.
            foreach (TKey key in new List<TKey>(Keys))
                Remove(key);
        }
    }
}
