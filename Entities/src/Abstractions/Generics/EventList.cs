using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Abstractions.Events;

namespace Entities.Abstractions.Generics
{
    /// <summary>
    /// A list that raises an event for every item added, removed or moved. It serialises as a
    /// plain list. Changes made through the list's own members and its interfaces raise the events;
    /// changes made through a <see cref="List{T}"/> reference do not.
    /// </summary>
    public class EventList<T> : List<T>, IList<T>, IList, IReadOnlyEventList<T>, IEventList
    {
        public event EventHandler<T> onItemAdded;
        public event EventHandler<T> onItemRemoved;
        public event EventHandler<EventArgsObjectIndex<object>> onObjectAddedAt;
        public event EventHandler<EventArgsObjectIndex<object>> onObjectRemovedAt;
        public event EventHandler<EventArgsMovedObject<object>> onObjectMoved;

        public EventList() { }

        public EventList(IEnumerable<T> items) : base(items) { }

        /// <summary>
        /// A replacement raises the remove event and then the add event, both with the same index.
        /// </summary>
        public new T this[int index]
        {
            get => base[index];
            set
            {
                T previous = base[index];
                base[index] = value;
                RaiseRemoved(previous, index);
                RaiseAdded(value, index);
            }
        }

        /// <summary>
        /// Routed through Insert so that adding has a single path that raises the events.
        /// </summary>
        public new void Add(T item) => Insert(Count, item);

        public new void AddRange(IEnumerable<T> items)
        {
            // Each item raises its own add events; a range never raises one batch event.
            foreach (T item in items)
                Add(item);
        }

        public new void Insert(int index, T item)
        {
            base.Insert(index, item);
            RaiseAdded(item, index);
        }

        /// <summary>
        /// Only the first equal item is removed.
        /// </summary>
        public new bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public new void RemoveAt(int index)
        {
            T item = base[index];
            base.RemoveAt(index);
            RaiseRemoved(item, index);
        }

        public new void RemoveRange(int index, int count)
        {
            // Removes back to front so the indices still to be removed do not shift, and each
            // event index is the item's position when it was removed.
            for (int i = index + count - 1; i >= index; i--)
                RemoveAt(i);
        }

        public new int RemoveAll(Predicate<T> match)
        {
            int removed = 0;
            // Walks backwards for the same reason as RemoveRange; match sees each item once.
            for (int i = Count - 1; i >= 0; i--)
            {
                if (!match(base[i]))
                    continue;
                RemoveAt(i);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Removes the items last to first, raising the remove events for each.
        /// </summary>
        public new void Clear()
        {
            for (int i = Count - 1; i >= 0; i--)
                RemoveAt(i);
        }

        /// <summary>
        /// Takes the item at <paramref name="from"/> out and puts it back at <paramref name="to"/>.
        /// </summary>
        public void MoveObject(int from, int to)
        {
            // Moving to the same index raises no event.
            if (from == to)
                return;
            T item = base[from];
            // The base members are used so a move raises only the moved event, not remove and add.
            base.RemoveAt(from);
            base.Insert(to, item);
            onObjectMoved?.Invoke(this, new EventArgsMovedObject<object>(item, from, to));
        }

        private void RaiseAdded(T item, int index)
        {
            onItemAdded?.Invoke(this, item);
            onObjectAddedAt?.Invoke(this, new EventArgsObjectIndex<object>(item, index));
        }

        private void RaiseRemoved(T item, int index)
        {
            onItemRemoved?.Invoke(this, item);
            onObjectRemovedAt?.Invoke(this, new EventArgsObjectIndex<object>(item, index));
        }

        #region interfaces (routed through the members above so they raise the events)
        T IList<T>.this[int index]
        {
            get => this[index];
            set => this[index] = value;
        }

        void ICollection<T>.Add(T item) => Add(item);

        void IList<T>.Insert(int index, T item) => Insert(index, item);

        bool ICollection<T>.Remove(T item) => Remove(item);

        void IList<T>.RemoveAt(int index) => RemoveAt(index);

        void ICollection<T>.Clear() => Clear();

        object IList.this[int index]
        {
            get => this[index];
            // A value that is not a T throws on the cast.
            set => this[index] = (T)value;
        }

        int IList.Add(object value)
        {
            Add((T)value);
            // The item was appended, so its index is the last one.
            return Count - 1;
        }

        void IList.Insert(int index, object value) => Insert(index, (T)value);

        void IList.Remove(object value)
        {
            // Values that are not a T, null included, are ignored rather than throwing.
            if (value is T item)
                Remove(item);
        }

        void IList.RemoveAt(int index) => RemoveAt(index);

        void IList.Clear() => Clear();
        #endregion
    }
}
